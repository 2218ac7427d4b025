/*
 * Pre-fills the credit amount with the return's open claim, keeps the write-off hint in step with
 * the typed amount, and on confirm checks the amount and posts one credit request for the return.
 * It stores the return the server sends back in Updated and closes the dialog only when the call
 * succeeds.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>What the goods were worth, what the supplier actually credited, and the rest.</summary>
public sealed partial class SupplierCreditDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly SupplierReturnDto _supplierReturn;
    /// <summary>
    /// Made once per dialog, so every confirm from this dialog, including a repeat after an error,
    /// sends the same command id.
    /// </summary>
    private readonly Guid _commandId = Guid.NewGuid();

    public SupplierCreditDialogViewModel(StoreApi api, SupplierReturnDto ret)
    {
        _api = api;
        _supplierReturn = ret;
        // Invariant culture with "0.00" gives text such as "1234.50", with no group separators and
        // a dot for the decimal, which Parse.Decimal reads back.
        _amount = _supplierReturn.OpenClaim.ToString("0.00", CultureInfo.InvariantCulture);
    }

    public override string Title => $"Credit note for {_supplierReturn.Number}";

    public override double Width => 520;

    public string Summary =>
        $"{_supplierReturn.SupplierName} was asked to credit Rs {_supplierReturn.ClaimTotal:#,##0.00}; Rs {_supplierReturn.OpenClaim:#,##0.00} is still open. The credit reduces what the shop owes them.";

    [ObservableProperty] private string _amount;
    [ObservableProperty] private string _supplierReference = string.Empty;
    [ObservableProperty] private bool _writeOffRest;
    [ObservableProperty] private string _notes = string.Empty;

    /// <summary>
    /// Example: open claim 500 and Amount "350" give "Writes off the other Rs 150.00". An amount
    /// equal to or above the open claim, or one that does not parse, shows the general hint.
    /// </summary>
    public string WriteOffText =>
        Parse.Decimal(Amount) is decimal a && a < _supplierReturn.OpenClaim
            ? $"Writes off the other Rs {_supplierReturn.OpenClaim - a:#,##0.00}: the supplier will not credit it."
            : "For when the supplier credits less than was claimed.";

    public SupplierReturnDto? Updated { get; private set; }

    /// <summary>
    /// WriteOffText is computed from Amount and has no field of its own, so the view only hears of
    /// it through this notification.
    /// </summary>
    partial void OnAmountChanged(string value) => OnPropertyChanged(nameof(WriteOffText));

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        // Zero passes this check and only negative or unparseable amounts are refused, so a zero
        // credit can be posted.
        if (Parse.Decimal(Amount) is not { } amount || amount < 0)
        {
            Error = "Enter the amount on the credit note.";
            return;
        }

        // Complete runs only when TryAsync reports success, by which time Updated holds the
        // server's return.
        if (await TryAsync(async () =>
        {
            Updated = await _api.CreditSupplierReturnAsync(
                _supplierReturn.Id,
                new PostSupplierCreditRequest(
                    _commandId,
                    amount,
                    string.IsNullOrWhiteSpace(SupplierReference) ? null : SupplierReference,
                    WriteOffRest,
                    string.IsNullOrWhiteSpace(Notes) ? null : Notes));
        }))
        {
            Complete();
        }
    }
}
