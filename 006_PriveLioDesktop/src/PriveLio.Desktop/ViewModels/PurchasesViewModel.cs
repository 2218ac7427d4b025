using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Every bill the shop has bought from a supplier: what came in, what it cost, what was paid, and what each one still owes. The list filters by day, supplier, text, unpaid bills and status, and a bill opens in full. A
/// charge that came later (freight) can be added to a posted bill, and a bill's supplier can be changed.
/// </summary>
public sealed partial class PurchasesViewModel : ExportPageViewModel
{
    private static readonly IReadOnlyList<FilterOption> StatusOptions =
    [
        new(null, "All bills"),
        new("voided", "Voided"),
    ];

    private readonly VoidPrompt _laterVoid;

    private StoreApi _api;

    public PurchasesViewModel(ShellViewModel shell, StoreApi api, Session session)
        : base(shell, session)
    {
        _api = api;
        _laterVoid = new VoidPrompt();
        _status = StatusOptions[0];
        _draftsTab = "Drafts";
        _query = string.Empty;
        _void = new VoidPrompt();
        Drafts = [];
        LaterCharges = [];
        Bills = [];
        SupplierChoices = [];
        Pager = new Pager(50);
        Range = new DateRange();
    }

    [ObservableProperty] private FilterOption _status;

    partial void OnStatusChanged(FilterOption value)
    {
        _ = LoadListAsync(1);
    }

    /// <summary>
    /// Which list the page shows: "bills" or "drafts". Switching to the drafts loads them again.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBillsView), nameof(IsDraftsView))]
    private string _view = "bills";

    partial void OnViewChanged(string value)
    {
        if (value == "drafts")
        {
            _ = RunAsync(LoadDraftsAsync);
        }
    }

    public IReadOnlyList<FilterOption> Statuses => StatusOptions;

    public bool IsBillsView
    {
        get => View == "bills";
        set { if (value) View = "bills"; }
    }

    public bool IsDraftsView
    {
        get => View == "drafts";
        set { if (value) View = "drafts"; }
    }

    /// <summary>The "Drafts" tab's label, carrying how many are waiting: "Drafts (3)", and plain "Drafts" for none.</summary>
    [ObservableProperty]
    private string _draftsTab;

    /// <summary>What is being bought but not posted, so can open again in the Purchasing screen. It is loaded whatever the day, supplier or search filters say.</summary>
    public ObservableCollection<DraftRow> Drafts { get; }

    /// <summary>Drafts are kept and shown only for those who may post purchases.</summary>
    public bool CanKeepDrafts => Session.Can("purchase.post");

    /// <summary>What is being bought but not posted: each a row to open again in the Purchasing screen, or delete.</summary>
    private async Task LoadDraftsAsync()
    {
        if (!CanKeepDrafts)
        {
            return;
        }
        IReadOnlyList<DraftSummaryDto> drafts = await _api.DraftsAsync("purchase", null);

        Drafts.Clear();
        foreach (DraftSummaryDto draft in drafts)
        {
            Drafts.Add(new DraftRow(draft));
        }
        DraftsTab = drafts.Count == 0 ? "Drafts" : $"Drafts ({drafts.Count})";
    }

    /// <summary>Open a kept purchase in the Purchasing screen, where it continues.</summary>
    [RelayCommand]
    private async Task OpenDraftAsync(DraftRow row)
    {
        if (row is null)
        {
            return;
        }
        await Shell.NavigateAsync("purchasing");
        if (Shell.Page is PurchaseViewModel purchasing)
        {
            await purchasing.LoadDraftAsync(row.Draft.Id);
        }
    }

    /// <summary>Throw a kept draft away rather than post it.</summary>
    [RelayCommand]
    private async Task DeleteDraftAsync(DraftRow row)
    {
        bool fine = row is not null && await Shell.ShowDialogAsync(new ConfirmDialogViewModel("Delete this draft?", $"The draft bill from {row.Title} ({row.LinesText}, saved by {row.Draft.UpdatedBy}) is removed from the store server. Nothing was posted from it.", "Delete draft"));
        if (!fine)
        {
            return;
        }
        if (await RunAsync(() => _api.DeleteDraftAsync(row.Draft.Id, row.Draft.Version)))
        {
            Shell.Notify("Draft deleted.", ToastKind.Success);
            await RunAsync(LoadDraftsAsync);
        }
    }

    // List state
    public override string Title => Bill is { } bill ? $"Purchase {bill.Number}" : "Purchases";

    public override string Subtitle => Bill is { } bill ? $"{bill.SupplierName} · {bill.BusinessDate:dd-MM-yyyy}" : "Supplier bills and what is still due";

    public ObservableCollection<PurchaseSummaryDto> Bills { get; }
    public ObservableCollection<IdOption> SupplierChoices { get; }
    public Pager Pager { get; }
    public DateRange Range { get; }

    public bool CanReceive => Session.Can("purchase.post");

    /// <summary>Paying the supplier needs the right to make payments.</summary>
    public bool CanPay => Session.Can("payment.make");

    [ObservableProperty]
    private string _query;

    [ObservableProperty] private IdOption _supplierFilter;
    [ObservableProperty] private bool _unpaidOnly;
    [ObservableProperty] private PurchaseListDto _summary;
    private bool _loaded;
    private bool _supplierFilterSilently; // true while the filter is set to its first choice, so that setting does not load the list a second time

    partial void OnQueryChanged(string value)
    {
        _ = LoadListAsync(1);
    }

    partial void OnSupplierFilterChanged(IdOption value)
    {
        _ = LoadListAsync(1);
    }

    partial void OnUnpaidOnlyChanged(bool value)
    {
        _ = LoadListAsync(1);
    }

    /// <summary>Filter and load one page.</summary>
    public override async Task LoadAsync()
    {
        if (!_loaded)
        {
            _loaded = true;
            await RunAsync(async () =>
            {
                SupplierChoices.Clear();
                SupplierChoices.Add(new IdOption(null, "All suppliers"));
                IReadOnlyList<SupplierDto> suppliers = await _api.SuppliersAsync(null);
                foreach (SupplierDto supplier in suppliers)
                {
                    SupplierChoices.Add(new IdOption(supplier.Id, supplier.Name));
                }
            });
            _supplierFilterSilently = true;
            SupplierFilter = SupplierChoices.FirstOrDefault();
            _supplierFilterSilently = false;
        }
        await LoadListAsync(1);
    }

    private Task LoadListAsync(int page)
    {
        if (_supplierFilterSilently)
        {
            return Task.CompletedTask;
        }
        if (Range.Problem is { } problem)
        {
            Shell.Notify(problem, ToastKind.Warning);
            return Task.CompletedTask;
        }
        return RunAsync(async () =>
        {
            PurchaseListDto result = await _api.PurchaseListAsync(Range.From, Range.To, SupplierFilter?.Id, Query.Trim(), UnpaidOnly, page, Pager.PageSize, Status.Value);
            Bills.Clear();
            foreach (PurchaseSummaryDto bill in result.Items)
            {
                Bills.Add(bill);
            }
            Summary = result;
            Pager.Update(result.Page, result.Total);
            await LoadDraftsAsync();
        });
    }

    [RelayCommand]
    private Task ApplyAsync() => LoadListAsync(1);

    [RelayCommand]
    private Task RangeAsync(string preset)
    {
        Range.Apply(preset, Session.Store.BusinessDate);
        return LoadListAsync(1);
    }

    [RelayCommand] private Task NextPageAsync() => LoadListAsync(Pager.Page + 1);
    [RelayCommand] private Task PreviousPageAsync() => LoadListAsync(Pager.Page - 1);

    [RelayCommand]
    private Task NewReceiptAsync() => Shell.NavigateAsync("purchasing");

    /// <summary>A posted bill can be moved to another supplier while it came from no purchase order, was not paid from the supplier's advance and has no posted charge that came later.</summary>
    public bool CanChangeSupplier => Session.Can("purchase.correct") && Bill is { Status: "posted", PurchaseOrderNumber: null } bill
        && bill.PaidWith != TenderDto.Advance
        && (bill.LaterCharges is not { } charges || !charges.Any(charge => charge.Status == "posted"));

    /// <summary>Each time this bill was moved between suppliers, in one line; null until it has been.</summary>
    public string SupplierChangesText => Bill?.SupplierChanges is { Count: > 0 } changes
        ? string.Join(" ", changes.Select(change => $"Moved from {change.FromSupplier} to {change.ToSupplier} on {Fmt.LocalTime(change.ChangedAtUtc)} by {change.ChangedBy}: {change.Reason}."))
        : null;

    [RelayCommand]
    private async Task ChangeSupplierAsync()
    {
        if (Bill is not { } bill || !CanChangeSupplier)
        {
            return;
        }
        var dialog = new ChangeSupplierDialogViewModel(_api, bill);
        await dialog.LoadAsync();
        if (await Shell.ShowDialogAsync(dialog) && dialog.Updated is { } updated)
        {
            Bill = updated;
            Shell.Notify($"{updated.Number} is now {updated.SupplierName}'s: Rs {Fmt.Money(updated.Due)} still due on it.", ToastKind.Success);
        }
    }

    /// <summary>What added to a bill's cost and how, reconciling to what was charged.</summary>
    public string ChargesText => Bill is not { } bill || bill.ChargesTotal <= 0 ? null
        : $"Charges Rs {Fmt.Money(bill.ChargesTotal)} went into the items' cost {(bill.ChargesMethod == "quantity" ? "by quantity" : "by value")}: " +
          string.Join("; ", (bill.Charges ?? []).Select(charge => $"{charge.Description ?? PurchaseCharges.Label(charge.Kind)} Rs {Fmt.Money(charge.Amount)} {(charge.OnSupplierBill ? "on their bill" : $"paid by {Fmt.Tender(charge.Tender ?? TenderDto.Cash).ToLowerInvariant()}{(charge.MoneyAccount is { } account ? " from " + account : "")}")}")) + ".";

    /// <summary>Posted, with no posted charge that came later on it. A bill of the current business day needs the void permission; an older one needs the correct permission.</summary>
    public bool CanVoid => Bill is { Status: "posted" } bill && (bill.LaterCharges is not { } voidCharges || !voidCharges.Any(charge => charge.Status == "posted"))
        && (bill.BusinessDate == Session.Store.BusinessDate ? Session.Can("purchase.void") : Session.Can("purchase.correct"));

    public bool IsVoided => Bill?.Void is not null;

    public string VoidedTitle => Bill?.Void is { } reversal ? VoidText.Title(reversal) : string.Empty;

    public string VoidedText => Bill?.Void is not { } reversed ? string.Empty : $"Reason: {reversed.Reason}. Its goods went back out of stock and the supplier's account was put back{(reversed.CashBack > 0 ? $"; Rs {Fmt.Money(reversed.CashBack)} in cash came back into a drawer" : string.Empty)}{(reversed.JournalNumber is { } journal ? $" (entry {journal})." : ".")}";

    [RelayCommand]
    private async Task VoidAsync()
    {
        if (Bill is not { } bill || !CanVoid)
        {
            return;
        }
        var consequences = new List<string> { "Everything it brought in goes back out of stock; all of it must still be here, none sold or moved since.", $"Rs {Fmt.Money(bill.Total)} comes off what the shop owes {bill.SupplierName}." };
        if (bill.Charges?.Where(charge => !charge.OnSupplierBill).Sum(charge => charge.Amount) is { } chargesPaidNow and > 0)
        {
            consequences.Add($"Rs {Fmt.Money(chargesPaidNow)} of charges paid now to someone else is put back too (cash into a drawer); get it back from them.");
        }
        if (bill.PaidAmount > 0)
        {
            consequences.Add(bill.PaidWith switch
            {
                TenderDto.Cash => $"Rs {Fmt.Money(bill.PaidAmount)} paid with it in cash comes back into a drawer: take it back from the supplier.",
                TenderDto.Advance => $"Rs {Fmt.Money(bill.PaidAmount)} paid from the advance goes back onto it.",
                _ => $"Rs {Fmt.Money(bill.PaidAmount)} paid with it by {Fmt.Tender(bill.PaidWith ?? TenderDto.Card).ToLowerInvariant()} is reversed in the books; get it back the same way.",
            });
        }
        if (bill.PurchaseOrderNumber is { } po)
        {
            consequences.Add($"Its goods are due again on {po}.");
        }
        consequences.Add("Payments made to the supplier since stay on their account and settle their other bills.");

        VoidDocumentRequest request = await _void.AskAsync(Shell, bill.Id, $"Void {bill.Number}", bill.BusinessDate == Session.Store.BusinessDate
            ? "Only while everything the bill brought in is still here. The bill stays on record, marked VOIDED; later corrections are supplier returns."
            : $"A bill of {bill.BusinessDate:dd-MM-yyyy}: an owner voids it after its day only while everything it brought in is still here, none sold or moved since. The bill stays on record, marked VOIDED.", "e.g. wrong supplier, entered twice", $"Void {bill.Number} for Rs {Fmt.Money(bill.Total)}?", consequences, "Void the bill", Session.Counter?.Id);
        if (request is null)
        {
            return;
        }
        PurchaseDto voided = null;
        if (await RunAsync(async () => voided = await _api.VoidPurchaseAsync(bill.Id, request)))
        {
            _void.Done();
            Bill = voided;
            Shell.Notify($"{voided.Number} voided." + (voided.Void is { CashBack: > 0 } reversal ? $" Take Rs {Fmt.Money(reversal.CashBack)} back from the supplier into the drawer." : string.Empty), ToastKind.Success);
            await Shell.RefreshStatusAsync();
        }
    }

    // Detail state
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(IsDetail), nameof(IsList), nameof(PaidText), nameof(DueTone), nameof(PaidWithText), nameof(CanVoid), nameof(IsVoided), nameof(VoidedTitle), nameof(VoidedText), nameof(NoSettlementText), nameof(ChargesText), nameof(CanChangeSupplier), nameof(SupplierChangesText))]
    private PurchaseDto _bill;

    private readonly VoidPrompt _void;

    /// <summary>Charges that came after the purchase was entered: freight and the like. The part for goods still in stock raises their cost, the part for goods already sold goes to cost of goods sold; either can be paid now or added to what the supplier is owed.</summary>
    public ObservableCollection<LaterChargeRow> LaterCharges { get; }

    public bool CanAddLaterCharge => Session.Can("purchase.post") && Bill is { Status: "posted" };

    /// <summary>True once a charge has come in after the bill.</summary>
    public bool HasLaterCharges => LaterCharges.Count > 0;

    public string LaterChargesNote => "A freight or other bill that comes after the purchase was entered. The part for goods still in stock raises their cost; the part for goods already sold goes to cost of goods sold. A charge that comes later can still be recorded as an expense instead.";

    [RelayCommand]
    private async Task AddLaterChargeAsync()
    {
        if (Bill is not { } bill || !CanAddLaterCharge)
        {
            return;
        }
        var dialog = new LaterChargeDialogViewModel(_api, bill, Session.Store.Buying?.LandedCostMethod ?? "value", Session.Counter?.Id);
        if (await Shell.ShowDialogAsync(dialog) && dialog.Saved is { } added)
        {
            Shell.Notify($"{added.Number} added to {bill.Number}: Rs {Fmt.Money(added.ToStock)} into stock, Rs {Fmt.Money(added.ToCostOfSales)} to cost of goods sold.", ToastKind.Success);
            await OpenAsync(bill.Id);
            await Shell.RefreshStatusAsync();
        }
    }

    partial void OnBillChanged(PurchaseDto value)
    {
        LaterCharges.Clear();
        foreach (LaterChargeDto charge in value?.LaterCharges ?? [])
        {
            LaterCharges.Add(new LaterChargeRow(charge, Session.Can("purchase.void") && charge.Status == "posted" && charge.BusinessDate == Session.Store.BusinessDate));
        }
        OnPropertyChanged(nameof(CanAddLaterCharge));
        OnPropertyChanged(nameof(HasLaterCharges));
    }

    [RelayCommand]
    private async Task VoidLaterChargeAsync(LaterChargeRow row)
    {
        if (row is null || !row.CanVoidIt || Bill is not { } bill)
        {
            return;
        }
        LaterChargeDto charge = row.C;
        var consequences = new List<string> { $"Rs {Fmt.Money(charge.ToStock)} comes back out of the cost of the goods still in stock (they must not have gone out since), " + $"and Rs {Fmt.Money(charge.ToCostOfSales)} off cost of goods sold." };
        if (charge.OnSupplierBill > 0)
        {
            consequences.Add($"Rs {Fmt.Money(charge.OnSupplierBill)} comes off what the shop owes {bill.SupplierName}.");
        }
        if (charge.PaidNow > 0)
        {
            consequences.Add($"Rs {Fmt.Money(charge.PaidNow)} paid now is put back in the books (cash into a drawer); get it back from whoever was paid.");
        }

        VoidDocumentRequest request = await _laterVoid.AskAsync(Shell, charge.Id, $"Void {charge.Number}", "Only today's charges can be voided. The charge stays on record, marked VOIDED.", "e.g. wrong amount, wrong purchase, entered twice", $"Void {charge.Number} for Rs {Fmt.Money(charge.Total)}?", consequences, "Void the charge", Session.Counter?.Id);
        if (request is null)
        {
            return;
        }
        if (await RunAsync(() => _api.VoidLaterChargeAsync(charge.Id, request)))
        {
            _laterVoid.Done();
            Shell.Notify($"{charge.Number} voided.", ToastKind.Success);
            await OpenAsync(bill.Id);
            await Shell.RefreshStatusAsync();
        }
    }

    /// <summary>True while a bill is open; <see cref="IsList"/> is true while the list shows.</summary>
    public bool IsDetail => Bill is not null;

    public bool IsList => Bill is null;

    public string PaidText => Bill is not { } bill ? string.Empty : bill.Void is not null ? "Voided: nothing is owed on it" : $"Rs {bill.Total - bill.Due:#,##0.00} paid of Rs {bill.Total:#,##0.00}";

    /// <summary>The detail's settlement line differs by how the bill was voided: a bill voided with nothing paid on it is not "unpaid", it has nothing owed on it at all.</summary>
    public string NoSettlementText => Bill?.Void is not null ? "Voided: nothing is owed on it, and what was paid with it came back." : "Nothing paid yet: the whole bill is on credit.";

    /// <summary>Still owed on it colours the amount due; cleared reads as done.</summary>
    public string DueTone => Bill is { Due: > 0 } ? "warning" : "success";

    /// <summary>How the bill was paid when it was entered.</summary>
    public string PaidWithText => Bill?.PaidWith is { } tender ? Fmt.Tender(tender) : "Nothing paid with it";

    [RelayCommand]
    private Task OpenRowAsync(PurchaseSummaryDto row) => row is null ? Task.CompletedTask : OpenAsync(row.Id);

    /// <summary>Open one bill in full.</summary>
    public async Task OpenAsync(Guid id)
    {
        PurchaseDto bill = null;
        if (await RunAsync(async () => bill = await _api.PurchaseAsync(id)))
        {
            Bill = bill;
        }
    }

    [RelayCommand]
    private async Task BackAsync()
    {
        Bill = null;
        if (Bills.Count == 0)
        {
            await LoadAsync();
        }
        else
        {
            await LoadListAsync(Pager.Page);
        }
    }

    [RelayCommand]
    private async Task OpenSupplierAsync()
    {
        if (Bill is not { } bill)
        {
            return;
        }
        await Shell.NavigateAsync("suppliers");
        if (Shell.Page is SuppliersViewModel suppliers)
        {
            await suppliers.OpenAsync(bill.SupplierId);
        }
    }

    [RelayCommand]
    private async Task PaySupplierAsync()
    {
        if (Bill is not { } bill)
        {
            return;
        }
        SupplierDto supplier = null;
        if (!await RunAsync(async () => supplier = await _api.SupplierAsync(bill.SupplierId)) || supplier is null)
        {
            return;
        }
        var dialog = new PartyPaymentDialogViewModel(_api, PartyTypeDto.Supplier, supplier.Id, supplier.Name, supplier.Balance, Session.Counter.Id, PaymentPurposeDto.Settlement, 0, Session.Store);
        await dialog.LoadAsync();
        if (await Shell.ShowDialogAsync(dialog))
        {
            Shell.Notify($"{dialog.Posted.Number}: paid Rs {dialog.Posted.Amount:#,##0.00} to {supplier.Name}, {dialog.SettledWords}. Still owed Rs {dialog.Posted.BalanceAfter:#,##0.00}.", ToastKind.Success);
            await OpenAsync(bill.Id);
        }
    }

    // --- Export and printing ----------------------------------------------------------

    protected override string FileStem => Bill is { } bill ? "Purchase " + bill.Number : "Purchases " + Range.Text;

    protected override bool HasUrduReport => true;

    protected override async Task<ReportDocument> ReportAsync()
    {
        if (Bill is { } bill)
        {
            return ReportDocs.Purchase(bill, ReportWords);
        }
        PurchaseListDto list = await _api.PurchaseListAsync(Range.From, Range.To, SupplierFilter?.Id, Query.Trim(), UnpaidOnly, 1, 200, null);
        string label = string.Join(" · ", new[] { ReportWords.Range(Range.From, Range.To), SupplierFilter?.Id is null ? null : SupplierFilter.Label, UnpaidOnly ? "unpaid only" : null, Query.Trim().Length > 0 ? $"“{Query.Trim()}”" : null }.Where(part => part is not null));
        return ReportDocs.Purchases(list, label + (list.Total > list.Items.Count ? $" · first {list.Items.Count} of {list.Total}" : string.Empty), ReportWords);
    }
}
