/*
 * Collects an opening balance, or an adjustment to one, for a single money account and posts it as
 * a signed amount through the store API. ConfirmAsync first clears old errors and gathers every
 * local problem with the amount, date and notes into one bag. It calls the API only when that bag
 * is empty. Field errors returned by the server reach the same bag through OnFieldErrors. When
 * TryAsync reports success, the result is held in Posted and Complete is called.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The opening balance of an account that has not been given one, or an adjustment to one that
/// has, posted against opening balance equity.
/// </summary>
public sealed partial class MoneyOpeningDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly MoneyAccountDto _account;
    /// <summary>
    /// Created once per dialog, so every press of Confirm, including a retry after a failure, sends
    /// the same command id.
    /// </summary>
    private readonly Guid _commandId = Guid.NewGuid();

    [ObservableProperty]
    private string _amount;

    [ObservableProperty]
    private string _asOf;

    [ObservableProperty]
    private bool _reduce;

    [ObservableProperty]
    private string _notes;

    [ObservableProperty]
    private ErrorBag _fieldErrors;

    public MoneyOpeningDialogViewModel(StoreApi api, MoneyAccountDto account)
    {
        _api = api;
        _account = account;
        _amount = string.Empty;
        // Defaults to today in the day-month-year form that the date error asks for, such as
        // 30-06-2026; the invariant culture keeps the digits and separators fixed.
        _asOf = DateTime.Now.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        _notes = string.Empty;
        _fieldErrors = ErrorBag.Empty;
    }

    /// <summary>
    /// The account already has money on its book, so the opening balance is an adjustment to the
    /// amount there is rather than the account's first entry.
    /// </summary>
    public bool IsAdjustment => _account.HasPostings is true;

    public override string Title => IsAdjustment ? $"Adjust the opening balance: {_account.Name}" : $"Opening balance: {_account.Name}";

    public override double Width => 520;

    public string Explain => IsAdjustment
        ? $"{_account.Name} already has postings, so its opening balance is not replaced. An adjustment is added to the account's book on its date, against opening balance equity, and nothing already posted changes."
        : $"What was in {_account.Name} when the shop started using it in PriveLio, from the bank statement or the wallet. It is posted against opening balance equity and starts the account's book.";

    public string BalanceText
        => _account.OpeningBalance is { } balance
            ? $"Opening balance so far: Rs {balance:#,##0.00}."
            : IsAdjustment ? "No opening balance was entered for this account." : "No opening balance yet.";

    public string AmountLabel => IsAdjustment ? "Adjust by (Rs)" : "In the account (Rs)";

    public string ConfirmText => IsAdjustment ? "Record adjustment" : "Record opening balance";

    public MoneyOpeningDto? Posted { get; private set; }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        FieldErrors = ErrorBag.Empty;

        var errors = new Dictionary<string, string>();

        var amount = Parse.Decimal(Amount);
        // Zero and negative amounts are both rejected, so the direction of an adjustment comes
        // only from Reduce and never from a typed sign.
        if (amount is null || amount <= 0)
        {
            errors["amount"] = "Enter the amount.";
        }

        var date = Parse.Date(AsOf);
        if (date is null)
        {
            errors["asOfDate"] = "Write the date as day-month-year, e.g. 30-06-2026.";
        }

        // Notes are required only for an adjustment; a first opening balance may leave them blank.
        if (IsAdjustment && string.IsNullOrWhiteSpace(Notes))
        {
            errors["notes"] = "Say why the opening balance is being adjusted.";
        }

        if (errors.Count > 0)
        {
            FieldErrors = new ErrorBag(errors);
            return;
        }

        // Amount is non-null here because a null amount added an error and returned above. For
        // example, 500 with Reduce ticked on an account with postings sends -500, while a first
        // opening balance sends 500 whatever Reduce says.
        var signed = IsAdjustment && Reduce ? -amount!.Value : amount!.Value;

        // Blank notes are sent as null and other notes are trimmed. Posted is assigned inside the
        // action, so it is set only if the API call returns.
        if (await TryAsync(async () =>
            Posted = await _api.PostMoneyOpeningAsync(
                _account.Id,
                new PostMoneyOpeningRequest(_commandId, signed, date, string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim(), IsAdjustment))))
        {
            Complete();
        }
    }

    /// <summary>
    /// Replaces the bag with the details carried by the API error, so server-side field problems
    /// show beside the same inputs as local ones.
    /// </summary>
    protected override void OnFieldErrors(ApiException ex) => FieldErrors = ErrorBag.From(ex.Error.Details);
}
