/*
 * Dialog state for taking items back when the customer has no bill. Typing a query searches
 * products, and each picked product becomes a row priced by the store API; the total is recomputed
 * whenever a row's refund text changes or a line is priced or removed. Picking or clearing a
 * customer changes which refund tenders are offered. Confirm checks every row and the reason,
 * builds one request, sends it through manager approval when the session lacks "sale.return", then
 * posts it, sets Posted and completes the dialog.
 */
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>A return with no bill: someone has the item and finds no bill.
/// Each line is priced at the store's price today and taken at what the cashier picks. Without the
/// return permission it routes for a manager's approval.</summary>
public sealed partial class ReturnWithoutBillDialogViewModel : DialogViewModel
{
    private readonly ShellViewModel _shell;
    private readonly StoreApi _api;
    private readonly Session _session;
    /// <summary>
    /// Made once per dialog and put into every request built here, so a second confirm after a
    /// failed post sends the same id.
    /// </summary>
    private readonly Guid _commandId = Guid.NewGuid();
    private ApprovalDto? _approval;

    [ObservableProperty]
    private string _query;

    [ObservableProperty]
    private string _reason;

    [ObservableProperty]
    [NotifyPropertyChangedFor("RefundTenders", nameof(CustomerText), nameof(HasCustomer))]
    private CustomerDto? _customer;

    [ObservableProperty]
    private TenderDto _refundTender;

    public ReturnWithoutBillDialogViewModel(ShellViewModel shell, StoreApi api, Session session)
    {
        _shell = shell;
        _api = api;
        _session = session;
        Lines = new ObservableCollection<ReturnWithoutBillRow>();
        Results = new ObservableCollection<ProductSummaryDto>();
        _query = string.Empty;
        _reason = string.Empty;
        _refundTender = TenderDto.Cash;
        Account = new MoneyAccountChoice(_session.Store);
    }

    public override string Title => "Return without a bill";
    public override double Width => 940;

    public ObservableCollection<ReturnWithoutBillRow> Lines { get; }
    public ObservableCollection<ProductSummaryDto> Results { get; }
    public MoneyAccountChoice Account { get; }

    public bool HasCustomer => Customer is not null;

    /// <summary>How the refund can go: onto the khata or as advance only when there is a customer.</summary>
    public IReadOnlyList<TenderDto> RefundTenders => Customer is null
        ? [TenderDto.Cash, TenderDto.BankTransfer, TenderDto.EasyPaisa, TenderDto.JazzCash]
        : [TenderDto.Cash, TenderDto.BankTransfer, TenderDto.EasyPaisa, TenderDto.JazzCash, TenderDto.OnAccount, TenderDto.Advance];
    public string CustomerText => Customer?.Name ?? "Walk-in (no customer)";

    /// <summary>The take-back that needs somebody to give it.</summary>
    public bool NeedsApproval => !_session.Can("sale.return");

    public string ConfirmText => NeedsApproval ? "Ask a manager and refund" : "Take the return";

    /// <summary>
    /// Rows with no refund count as 0, and invariant culture fixes the separators: refunds of
    /// 1234.5 and null give "Rs 1,234.50".
    /// </summary>
    public string TotalText => "Rs " + Lines.Sum(l => l.Refund ?? 0m)
        .ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Set once the return is through.</summary>
    public ReturnDto? Posted { get; private set; }

    /// <summary>
    /// The search task is discarded, so typing never waits on it, and several searches can be in
    /// flight at once.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = SearchAsync(value);

    private async Task SearchAsync(string q)
    {
        // Fewer than two characters after trimming clears the list without calling the API, so " a
        // " shows nothing.
        if (q.Trim().Length < 2) { Results.Clear(); return; }
        await TryAsync(async () =>
        {
            var page = await _api.ProductsAsync(q, 1, 8);
            // If the query changed while this call was awaited, its page is dropped, so an older,
            // slower reply cannot overwrite results for newer text.
            if (q != Query) return;
            Results.Clear();
            foreach (var product in page.Items) Results.Add(product);
        });
    }

    [RelayCommand]
    private async Task AddProductAsync(ProductSummaryDto? product)
    {
        if (product is null) return;
        // The row is handed PriceAsync as a callback so it can ask for a price again itself.
        var row = new ReturnWithoutBillRow(product, PriceAsync);
        // Only RefundText changes are forwarded, and they refresh the footer total.
        row.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(ReturnWithoutBillRow.RefundText))
                OnPropertyChanged(nameof(TotalText));
        };
        Lines.Add(row);
        // Clearing the query also starts a search for the empty string, which clears the results;
        // the next line clears them at once.
        Query = string.Empty;
        Results.Clear();
        await PriceAsync(row);
    }

    private async Task PriceAsync(ReturnWithoutBillRow row) =>
        await TryAsync(async () =>
        {
            var price = await _api.ReturnPriceAsync(row.Product.Id, row.Unit.Id);
            row.PriceToday = price.UnitPrice;
            row.TaxRate = price.TaxRate;
            row.Problem = price.Problem;
            // With no price from the server the box is left empty, and confirm then rejects the
            // row until a price is typed.
            row.Price = price.UnitPrice?.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) ?? "";
            OnPropertyChanged(nameof(TotalText));
        });

    [RelayCommand]
    private void RemoveLine(ReturnWithoutBillRow? row)
    {
        if (row is null) return;
        Lines.Remove(row);
        OnPropertyChanged(nameof(TotalText));
    }

    [RelayCommand]
    private async Task ChooseCustomerAsync()
    {
        var picker = new CustomerPickerDialogViewModel(_api);
        await picker.SearchAsync();
        if (await _shell.ShowDialogAsync(picker))
            Customer = picker.Selected;
    }

    [RelayCommand]
    private void ClearCustomer() => Customer = null;

    partial void OnCustomerChanged(CustomerDto? value)
    {
        // Without a customer the list no longer holds OnAccount or Advance, so a chosen one falls
        // back to Cash.
        if (value is null && RefundTender is TenderDto.OnAccount or TenderDto.Advance)
            RefundTender = TenderDto.Cash;
    }

    /// <summary>
    /// The money account choice follows whichever tender is selected.
    /// </summary>
    partial void OnRefundTenderChanged(TenderDto value) => Account.For(value);

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        var lines = new List<ReturnWithoutBillLineInput>();
        foreach (var line in Lines)
        {
            // Checks stop at the first failing row and show only that error, in the order problem,
            // quantity, price, then price reason.
            if (line.Problem is { } problem) { Error = problem; return; }

            var qty = Parse.Decimal(line.Qty);
            if (qty is not { } q || q <= 0)
            {
                Error = "Check the quantity of " + line.DisplayTitle + ".";
                return;
            }

            var price = Parse.Decimal(line.Price);
            if (price is not { } p || p <= 0)
            {
                Error = "Enter the refund price of " + line.DisplayTitle + ".";
                return;
            }

            if (line.PriceChanged && string.IsNullOrWhiteSpace(line.PriceReason))
            {
                Error = line.DisplayTitle + ": the price is not today's (" + line.TodayText + "). Enter why.";
                return;
            }

            // A price and reason are sent only when the cashier changed today's price; otherwise
            // both are null.
            lines.Add(new ReturnWithoutBillLineInput(
                line.Product.Id, line.Unit.Id, q,
                line.PriceChanged ? p : (decimal?)null,
                line.PriceChanged ? line.PriceReason.Trim() : null,
                line.Damaged ? StockStateDto.Damaged : StockStateDto.Sellable));
        }

        if (lines.Count == 0) { Error = "Add the items coming back."; return; }
        if (string.IsNullOrWhiteSpace(Reason)) { Error = "Enter the reason for the return."; return; }

        var request = new PostReturnWithoutBillRequest(
            _commandId, _session.Counter.Id, Customer?.Id, lines, RefundTender,
            Reason.Trim(), RefundMoneyAccountId: Account.Id);

        // The approval request carries the whole post request; a null approval means no approval
        // was obtained, so nothing is posted, and otherwise its id is copied into the request.
        if (NeedsApproval)
        {
            _approval = await ManagerApproval.AskAsync(_shell, _api,
                new CreateApprovalRequest("return_without_bill", new[] { "sale.return" }, Guid.Empty, string.Empty,
                    ReturnWithoutBill: request),
                $"A return without a bill of {lines.Count} {(lines.Count == 1 ? "item" : "items")}, " +
                $"refunding {TotalText} ({Fmt.Tender(RefundTender)})");
            if (_approval is null) return;
            request = request with { ApprovalId = _approval.Id };
        }

        // Posted is set and the dialog completed only when TryAsync reports that the post
        // succeeded.
        if (await TryAsync(async () =>
        {
            var posted = await _api.PostReturnWithoutBillAsync(request);
            Posted = posted;
        }))
        {
            Complete();
        }
    }
}
