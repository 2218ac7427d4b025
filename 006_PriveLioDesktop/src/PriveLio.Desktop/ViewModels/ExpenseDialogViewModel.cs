using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using System.Linq;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Pay out an expense from the till's drawer or an account. The posting is one
/// command with a fixed id, so re-sending it carries the same id.
/// </summary>
public sealed partial class ExpenseDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly Guid _counterId;
    private readonly Guid _commandId = Guid.NewGuid();
    // Distinct from _commandId: a draft has its own id and the command only arises on
    // confirm, so a first save sends the draft id, and later saves the same one.
    private readonly Guid _newDraftId = Guid.NewGuid();

    public ExpenseDialogViewModel(StoreApi api, Guid counterId, StoreInfoDto? store = null)
    {
        _api = api; _counterId = counterId;
        Account = new MoneyAccountChoice(store);
        // Where the money leaves from — a tender is a payment method, not owner money.
        Tenders = new[]
        {
            new TenderOption(TenderDto.Cash, "Cash (from this counter's drawer)"),
            new TenderOption(TenderDto.BankTransfer, "Bank transfer / cheque"),
            new TenderOption(TenderDto.Card, "Card"),
            new TenderOption(TenderDto.EasyPaisa, "EasyPaisa"),
            new TenderOption(TenderDto.JazzCash, "JazzCash"),
        };
    }

    public MoneyAccountChoice Account { get; }

    public override string Title => Draft is null ? "Record an expense" : "Finish a draft expense";
    public override double Width => 520;
    public List<ExpenseCategoryDto> Categories { get; private set; } = [];
    public IReadOnlyList<TenderOption> Tenders { get; }
    public CashMovementDto? Posted { get; private set; }

    /// <summary>The draft this dialog is finishing, if it resumed one.</summary>
    public DraftDto? Draft { get; private set; }

    /// <summary>The draft after a save, so a caller keeping this dialog open holds the
    /// next version to save against rather than confirming stale.</summary>
    public DraftDto? DraftSaved { get; private set; }

    public bool IsDraft => Draft is not null;
    public string DraftSavedText => Draft is null ? string.Empty : DraftText.Saved(Draft);

    public async Task LoadDraftAsync(DraftDto draft)
    {
        var c = draft.Expense ?? throw new InvalidOperationException("Not an expense draft.");
        await LoadAsync();
        Category = Categories.FirstOrDefault(x => x.Code == c.Category) ?? Category;
        Tender = Tenders.FirstOrDefault(t => t.Tender == c.Tender) ?? Tender;
        Amount = c.Amount is { } amount ? DraftText.Input(amount) : string.Empty;
        Payee = c.Payee ?? string.Empty; Reference = c.Reference ?? string.Empty; Notes = c.Notes ?? string.Empty;
        Draft = draft;
        OnPropertyChanged(nameof(IsDraft)); OnPropertyChanged(nameof(DraftSavedText)); OnPropertyChanged(nameof(Title));
    }

    [ObservableProperty] private ExpenseCategoryDto? _category;
    [ObservableProperty] private TenderOption? _tender;
    [ObservableProperty] private string _amount = string.Empty;
    [ObservableProperty] private string _payee = string.Empty;
    [ObservableProperty] private string _reference = string.Empty;
    [ObservableProperty] private string _notes = string.Empty;

    public async Task LoadAsync()
    {
        Tender = Tenders[0];
        await TryAsync(async () =>
        {
            Categories = await _api.ExpenseCategoriesAsync();
            OnPropertyChanged(nameof(Categories));
            Category = Categories.LastOrDefault();
        });
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (Category is null) { Error = "Choose what the expense was for."; return; }
        if (Parse.Decimal(Amount) is not { } amt || amt <= 0)
        { Error = "Enter the amount."; return; }

        var tender = (Tender ?? Tenders[0]).Tender;
        if (await TryAsync(async () =>
        {
            // Cash pays from this counter's drawer; every other tender from an account.
            Posted = await _api.PostExpenseAsync(new PostExpenseRequest(
                _commandId, Category.Code, amt, tender,
                tender == TenderDto.Cash ? _counterId : null,
                Blank(Payee), Blank(Reference), Blank(Notes),
                Draft?.Id, Draft?.Version, Account.Id));
        }))
            Complete();
    }

    [RelayCommand]
    private async Task SaveDraftAsync()
    {
        if (Category is null) { Error = "Choose what the expense is for."; return; }
        decimal? amt = null;
        if (!string.IsNullOrWhiteSpace(Amount))
        {
            amt = Parse.Decimal(Amount);
            if (amt is null or < 0) { Error = "Check the amount, or leave it empty until it is known."; return; }
        }
        var content = new ExpenseDraftContent(Category.Code, amt, (Tender ?? Tenders[0]).Tender, Blank(Payee), Blank(Reference), Blank(Notes));
        if (await TryAsync(async () => DraftSaved = await _api.SaveDraftAsync(Draft?.Id ?? _newDraftId,
            new SaveDraftRequest("expense", Draft?.Version ?? 0, null, null, content))))
            Complete();
    }

    partial void OnTenderChanged(TenderOption? value) => Account.For(value?.Tender);

    private static string? Blank(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
