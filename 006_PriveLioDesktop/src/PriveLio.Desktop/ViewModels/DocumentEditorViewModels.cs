using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Records what a customer owed the shop, or what the shop owed a supplier, before PriveLio started. The
/// amount is posted as an opening balance on that customer's or supplier's account.
/// </summary>
public sealed partial class OpeningBalanceDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly PartyTypeDto _type;
    private readonly Guid _partyId;
    private readonly string _partyName;
    private readonly decimal _balance;
    private readonly Guid _commandId = Guid.NewGuid();
    public OpeningBalanceDialogViewModel(StoreApi api, PartyTypeDto type, Guid partyId, string partyName, decimal balance)
    {
        _api = api;
        _type = type;
        _partyId = partyId;
        _partyName = partyName;
        _balance = balance;
    }

    public override string Title => "Opening balance: " + _partyName;
    public override double Width => 500;
    public string Explain => _type == PartyTypeDto.Customer
        ? "What " + _partyName + " owed the shop before PriveLio, from the old register. It starts their khata and is recovered like any balance."
        : "What the shop owed " + _partyName + " before PriveLio, from unpaid bills. It is paid off like any supplier balance.";
    public string BalanceText => _type == PartyTypeDto.Customer
        ? _partyName + " owes Rs " + _balance.ToString("#,##0.00") + " in PriveLio now."
        : "The store owes " + _partyName + " Rs " + _balance.ToString("#,##0.00") + " in PriveLio now.";

    [ObservableProperty] private string _amount = string.Empty;
    [ObservableProperty] private string _asOf = DateTime.Now.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
    [ObservableProperty] private bool _isCorrection;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private ErrorBag _fieldErrors = ErrorBag.Empty;
    public OpeningBalanceDto? Posted { get; private set; }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        FieldErrors = ErrorBag.Empty;
        var problems = new Dictionary<string, string>();
        var amount = Parse.Decimal(Amount);
        if (amount is null || amount <= 0) { problems["amount"] = "Enter the amount."; }
        var date = Parse.Date(AsOf);
        if (date is null) { problems["asOfDate"] = "Write the date as day-month-year, e.g. 30-06-2026."; }
        if (problems.Count > 0) { FieldErrors = new ErrorBag(problems); return; }

        // A correction is the same posting with the sign flipped: it reverses a wrong amount rather than
        // editing it, so the record keeps everything that happened.
        var signed = IsCorrection ? -amount!.Value : amount!.Value;
        if (await TryAsync(async () =>
        {
            Posted = await _api.PostOpeningBalanceAsync(
                new PostOpeningBalanceRequest(_commandId, _type, _partyId, signed, date, string.IsNullOrWhiteSpace(Notes) ? null : Notes));
        }))
        { Complete(); }
    }

    protected override void OnFieldErrors(ApiException ex) => FieldErrors = ErrorBag.From(ex.Error.Details);
}

/// <summary>
/// Asks a manager who may approve the action to confirm it with their PIN. The picker lists the approvers
/// the server returns for this action, and the PIN is only sent with the approval.
/// </summary>
public sealed partial class ManagerApprovalDialogViewModel : DialogViewModel
{
    private readonly StoreApi _api;
    private readonly CreateApprovalRequest _request;
    private readonly decimal? _discountPercent;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NoApprovers))]
    private bool _loaded;

    public ManagerApprovalDialogViewModel(StoreApi api, CreateApprovalRequest request, string what, decimal? discountPercent = null)
    {
        _api = api;
        _request = request;
        _discountPercent = discountPercent;
        What = what;
        Approvers = new ObservableCollection<ApproverDto>();
    }

    public override string Title => "Manager approval";
    public override double Width => 540;

    /// <summary>What the approval is for, written for a person ("selling below cost on BLK-NOOR-375ML").</summary>
    public string What { get; }
    /// <summary>What the approver confirms, translated out of internal codes into the owner's own words.</summary>
    public string Needs => "Needed: " + string.Join(" and ", _request.Permissions.Select(ManagerApproval.Words)) + ".";

    public ObservableCollection<ApproverDto> Approvers { get; }
    [ObservableProperty] private ApproverDto? _approver;
    public bool NoApprovers => Loaded && Approvers.Count == 0;
    public string Pin { get; set; } = string.Empty;
    public ApprovalDto? Approved { get; private set; }

    public async Task LoadAsync()
    {
        await TryAsync(async () =>
        {
            Approvers.Clear();
            foreach (var a in await _api.ApproversAsync(_request.Action,
                         _request.Permissions.Count == 1 ? _request.Permissions[0] : null, _discountPercent))
            { Approvers.Add(a); }
            // First one who can be used, in the order the list came back.
            Approver = Approvers.FirstOrDefault(a => !a.Locked);
        });
        Loaded = true;
    }

    [RelayCommand]
    private void Choose(ApproverDto? approver) { if (approver is not null) { Approver = approver; } }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (Approver is null) { Error = "Choose who approves."; return; }
        if (Pin.Length is < 4 or > 6) { Error = Approver.Name + ": type your 4 to 6 digit PIN."; return; }
        if (await TryAsync(async () =>
        {
            Approved = await _api.ApproveAsync(_request with { ApproverId = Approver.Id, Pin = Pin });
        }))
        { Complete(); }
    }
}

/// <summary>
/// Names an action that needs a manager for the approvals window and the dialog, and writes the reason
/// shown to whoever asks. The strings match the server's action names, which the approver list filters by.
/// </summary>
public static class ManagerApproval
{
    public const string Sale = "sale";
    public const string Return = "return";
    /// <summary>A return for a customer with no bill.</summary>
    public const string ReturnWithoutBill = "return_without_bill";
    public const string Reprint = "reprint";
    public const string HeldBillDiscard = "held_bill_discard";
    /// <summary>Putting a bill on khata past the shop's khata rules - a customer who is over the limit, or past the agreed days.</summary>
    public const string SaleCredit = "sale_credit";
    /// <summary>A cash move at or over the shop's threshold.</summary>
    public const string CashMove = "cash_move";
    /// <summary>Adding an item at the till.</summary>
    public const string QuickAdd = "catalog_quick_add";

    /// <summary>Permissions the till can hand out for a quick add.</summary>
    public const string QuickAddPermission = "catalog.quick_add";
    public const string StockAdjustPermission = "stock.adjust";

    /// <param name="discountPercent">The bill discount that settled at confirm, when that is what is asking; null otherwise.</param>
    public static async Task<ApprovalDto?> AskAsync(ShellViewModel shell, StoreApi api, CreateApprovalRequest request, string what, decimal? discountPercent = null)
    {
        var dialog = new ManagerApprovalDialogViewModel(api, request, what, discountPercent);
        await dialog.LoadAsync();
        return await shell.ShowDialogAsync(dialog) ? dialog.Approved : null;
    }

    public static string Words(string permission) => permission switch
    {
        // There is no separate percentage permission; sale.price_override covers a bill discount above the
        // limit and changed item prices alike.
        "sale.price_override" => "a discount above your limit (or a changed price)",
        "sale.below_cost" => "selling below cost",
        // Switching the whole bill between retail and wholesale prices is its own permission.
        "sale.wholesale" => "switching the bill between retail and wholesale prices",
        "sale.return" => "taking a return",
        "print.reprint" => "printing a copy",
        "sale.void" => "discarding a held bill someone else held",
        "sale.credit_override" => "putting this bill on khata past the shop's khata rules",
        "cash.move_large" => "moving this much cash",
        "sale.expired_override" => "selling an item that has expired stock",
        "supplier_return.approve" => "sending goods back to a supplier",
        "branch_transfer.approve" => "sending goods to another branch",
        QuickAddPermission => "adding this item at the till",
        StockAdjustPermission => "putting its stock on hand into the books",
        _ => permission,
    };

    /// <summary>The permission a manager can lend at this confirm, or null when the refusal is something
    /// else (signed in cashier, unknown PIN, a locked one), which already names its own fix.</summary>
    public static string? Lendable(ApiException ex, string action)
    {
        var permission = ex.Code == "auth.permission_denied" ? ex.Field("permission") : null;
        return permission is not null && action switch
        {
            Sale => permission is "sale.price_override" or "sale.below_cost" or "sale.wholesale",
            Return or ReturnWithoutBill => permission == "sale.return",
            Reprint => permission == "print.reprint",
            HeldBillDiscard => permission == "sale.void",
            SaleCredit => permission == "sale.credit_override",
            CashMove => permission == "cash.move_large",
            "sale_expired" => permission == "sale.expired_override",
            "supplier_return" => permission == "supplier_return.approve",
            "branch_transfer" => permission == "branch_transfer.approve",
            QuickAdd => permission == QuickAddPermission || permission == StockAdjustPermission,
            _ => false,
        }
            ? permission
            : null;
    }

    /// <summary>True for the answers that mean an earlier yes is no longer honoured. Everything the guard
    /// refuses outright is left to its own handling.</summary>
    public static bool IsStale(ApiException ex) => ex.Code
        is "approval.mismatch" or "approval.expired" or "approval.used" or "approval.invalid" or "approval.withdrawn";
}

/// <summary>
/// A second copy of a document may need a manager. The print is tried without an approval first, and only
/// a refusal that a manager can lend raises the approval dialog.
/// </summary>
public static class Reprint
{
    /// <returns>The hand-off, or null when not printed.</returns>
    public static async Task<PrintOutcome?> WithApprovalAsync(
        ShellViewModel shell, StoreApi api, string documentType, Guid documentId, string number,
        Func<Guid?, Task<PrintOutcome>> print)
    {
        try { return await print(null); }
        catch (ApiException ex) when ((ManagerApproval.Lendable(ex, ManagerApproval.Reprint)) is not null)
        {
            var approval = await ManagerApproval.AskAsync(shell, api,
                new CreateApprovalRequest(ManagerApproval.Reprint, ["print.reprint"], Guid.Empty, string.Empty,
                    Reprint: new CreatePrintJobRequest(documentType, documentId, PrintFormatDto.Thermal80, null, Environment.MachineName, null)),
                "A copy of " + number + " (printed as DUPLICATE)");
            return approval is null ? null : await print(approval.Id);
        }
    }
}
