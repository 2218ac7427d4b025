using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Adds a bank or wallet account, or changes one that already exists.
/// </summary>
public sealed partial class MoneyAccountEditorDialogViewModel : DialogViewModel
{
    /// <summary>The kinds of account a shop can add, with their labels.</summary>
    public static IReadOnlyList<(MoneyAccountKindDto Kind, string Label)> Kinds { get; } =
    [
        (MoneyAccountKindDto.Bank, "Bank account"),
        (MoneyAccountKindDto.CardSettlement, "Card machine (settlements)"),
        (MoneyAccountKindDto.EasyPaisa, "EasyPaisa wallet"),
        (MoneyAccountKindDto.JazzCash, "JazzCash wallet"),
    ];

    private readonly StoreApi _api;
    private readonly MoneyAccountDto? _existing;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(NumberLabel), nameof(NumberPlaceholder), nameof(CodeText))]
    private KindChoice? _kind;

    [ObservableProperty]
    private string _name;

    [ObservableProperty]
    private string _number;

    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty]
    private string _openingAmount;

    [ObservableProperty]
    private string _openingAsOf;

    [ObservableProperty]
    private ErrorBag _fieldErrors;

    public MoneyAccountEditorDialogViewModel(StoreApi api, MoneyAccountDto? existing)
    {
        _api = api;
        _existing = existing;

        KindChoices = Kinds.Select(k => new KindChoice(k.Kind, k.Label)).ToList();
        _kind = existing is not null ? new KindChoice(existing.Kind, Kinds.First(k => k.Kind == existing.Kind).Label) : null;
        _name = existing?.Name ?? string.Empty;
        _number = existing?.Number ?? string.Empty;
        _isActive = existing?.IsActive ?? true;
        _openingAmount = string.Empty;
        _openingAsOf = DateTime.Now.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        _fieldErrors = ErrorBag.Empty;
    }

    public override string Title => _existing is null ? "Add a bank or wallet account" : $"Change {_existing.Name}";

    public override double Width => 520;

    public bool IsNew => _existing is null;

    /// <summary>
    /// The kinds the shop might add.
    /// </summary>
    public IReadOnlyList<KindChoice> KindChoices { get; }

    /// <summary>
    /// Whether an opening balance may be entered with a new account.
    /// </summary>
    public bool CanOpen { get; init; } = true;

    /// <summary>
    /// The opening balance is entered when the account is made, so it is in the dialog that
    /// creates it. Changing an account that already exists takes no balance.
    /// </summary>
    public bool ShowsOpening => IsNew && CanOpen;

    /// <summary>The main account cannot be switched off; the shop keeps one.</summary>
    public bool CanSwitchOff => _existing?.IsMain != true;

    /// <summary>
    /// A wallet asks for its phone number; a bank or a card machine for its IBAN or account number.
    /// </summary>
    public string NumberLabel
        => Kind?.Kind is MoneyAccountKindDto.EasyPaisa or MoneyAccountKindDto.JazzCash
            ? "Wallet phone number (optional)"
            : "Account number or IBAN (optional)";

    public string NumberPlaceholder
        => Kind?.Kind switch
        {
            MoneyAccountKindDto.EasyPaisa or MoneyAccountKindDto.JazzCash => "e.g. 0300-1234567",
            MoneyAccountKindDto.CardSettlement => "e.g. merchant ID or the bank account it pays into",
            _ => "e.g. PK36MEZN0001234567890123",
        };

    public string CodeText => _existing is null
        ? Kind is null ? "Choose the kind of account." : $"Gets its own ledger account under {Group(Kind.Kind)}, e.g. {Group(Kind.Kind)}-01."
        : $"Ledger account {_existing.Code}" + (_existing.IsMain ? " (the main account; everything posted before 29 Sep 2026 is here)" : string.Empty);

    public MoneyAccountDto? Saved { get; private set; }

    private static string Group(MoneyAccountKindDto kind) => kind switch
    {
        MoneyAccountKindDto.Bank => "1010",
        MoneyAccountKindDto.CardSettlement => "1020",
        MoneyAccountKindDto.EasyPaisa => "1030",
        _ => "1031",
    };

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        FieldErrors = ErrorBag.Empty;

        if (_existing is null && Kind is null)
        {
            FieldErrors = new ErrorBag(new Dictionary<string, string> { ["kind"] = "Choose the kind of account." });
            return;
        }

        var number = string.IsNullOrWhiteSpace(Number) ? null : Number.Trim();

        // A blank amount is an account that starts empty; an amount, with its date, becomes the
        // opening entry sent with the new account.
        MoneyOpeningInput? opening = null;
        if (ShowsOpening && !string.IsNullOrWhiteSpace(OpeningAmount))
        {
            var errors = new Dictionary<string, string>();
            var amount = Parse.Decimal(OpeningAmount);
            if (amount is null || amount <= 0)
            {
                errors["amount"] = "Enter what was in the account, e.g. 250000, or leave it blank.";
            }

            var asOf = Parse.Date(OpeningAsOf);
            if (asOf is null)
            {
                errors["asOfDate"] = "Write the date as day-month-year, e.g. 30-06-2026.";
            }

            if (errors.Count > 0)
            {
                FieldErrors = new ErrorBag(errors);
                return;
            }

            opening = new MoneyOpeningInput(amount!.Value, asOf, null);
        }

        if (await TryAsync(async () =>
            {
                Saved = _existing is null
                    ? await _api.AddMoneyAccountAsync(new AddMoneyAccountRequest(Kind!.Kind, Name, number, IsActive, opening))
                    : await _api.UpdateMoneyAccountAsync(
                        _existing.Id,
                        new UpdateMoneyAccountRequest(Name, number, _existing.IsMain || IsActive, _existing.Version));
            }))
        {
            Complete();
        }
    }

    protected override void OnFieldErrors(ApiException ex) => FieldErrors = ErrorBag.From(ex.Error.Details);
}
