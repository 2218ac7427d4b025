/*
 * Builds a supplier purchase receipt on screen and sends it to the store server, either as a kept
 * draft or as a posted purchase. LoadAsync fills the supplier and draft pickers. Typing in Query
 * searches products, and AddProduct turns a picked result into a line whose edits call back into
 * Changed, so the total and owed amount refresh. Charges come from a separate dialog and are
 * stored with their method. Inputs turns the text typed into each line into request records for
 * both SaveDraft and Post. StartOver gives a new command id and drops the open draft, so failed
 * posts of one receipt all send the same id.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>A new purchase receipt: the supplier's bill, the goods that came in, the charges, what was paid.</summary>
public sealed partial class PurchaseViewModel : PageViewModel
{
    private readonly StoreApi _api;
    private readonly Session _session;
    /// <summary>
    /// Sent with each post. Failed attempts keep it; StartOver replaces it, and StartOver runs
    /// after a successful post or when a draft is opened.
    /// </summary>
    private Guid _commandId = Guid.NewGuid();
    /// <summary>
    /// The draft last opened or saved. Its Id and Version go with the next save or post; null means
    /// the next save makes a new draft under a new Guid.
    /// </summary>
    private DraftDto? _draft;

    public PurchaseViewModel(ShellViewModel shell, StoreApi api, Session session) : base(shell)
    {
        _api = api;
        _session = session;
        // Adding or removing a line changes Total. Edits inside a line reach Changed through the
        // callback handed to each PurchaseLineRow instead.
        Lines.CollectionChanged += (_, _) => Changed();
    }

    public override string Title => "New receipt";
    public override string? Subtitle => _draft is null ? "Goods received from a supplier" : "Draft: " + _draft.Title;

    public ObservableCollection<SupplierDto> Suppliers { get; } = [];
    public ObservableCollection<PurchaseLineRow> Lines { get; } = [];
    public ObservableCollection<ProductSummaryDto> Results { get; } = [];
    public ObservableCollection<DraftSummaryDto> Drafts { get; } = [];
    public IReadOnlyList<TenderDto> PaidWithChoices => PurchaseCharges.Tenders;

    [ObservableProperty] private SupplierDto? _supplier;
    [ObservableProperty] private string _invoiceNo = string.Empty;
    [ObservableProperty] private string _notes = string.Empty;
    [ObservableProperty] private string _query = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(OwedText))] private string _paid = string.Empty;
    [ObservableProperty] private TenderDto _paidWith = TenderDto.Cash;

    public IReadOnlyList<PurchaseChargeInput> Charges { get; private set; } = [];
    public string ChargesMethod { get; private set; } = "value";

    /// <summary>What the supplier's bill comes to: the lines, and the charges that are on it.</summary>
    public decimal Total => Lines.Sum(l => l.Net) + Charges.Where(c => c.OnSupplierBill).Sum(c => c.Amount);
    public string TotalText => "Rs " + Parse.Money(Total);
    /// <summary>
    /// Owed never goes below zero: with Total 1,200 and Paid typed as 1,500 it shows zero owed.
    /// Unreadable Paid text counts as 0.
    /// </summary>
    public string OwedText => "Rs " + Parse.Money(Math.Max(0m, Total - (Parse.Decimal(Paid) ?? 0m))) + " owed";
    /// <summary>
    /// Sums every charge, including those not on the supplier bill, so it can differ from the
    /// charge part of Total.
    /// </summary>
    public string ChargesText => Charges.Count == 0 ? "No charges" : $"Charges Rs {Charges.Sum(c => c.Amount):#,##0.00}";

    public override async Task LoadAsync() => await RunAsync(async () =>
    {
        var suppliers = await _api.SuppliersAsync(null);
        Suppliers.Clear();
        foreach (var s in suppliers) Suppliers.Add(s);
        var drafts = await _api.DraftsAsync("purchase");
        Drafts.Clear();
        foreach (var d in drafts) Drafts.Add(d);
    });

    /// <summary>
    /// Total, TotalText and OwedText are computed properties, so nothing announces their change on
    /// its own; every path that alters lines or charges calls this.
    /// </summary>
    private void Changed()
    {
        OnPropertyChanged(nameof(Total));
        OnPropertyChanged(nameof(TotalText));
        OnPropertyChanged(nameof(OwedText));
    }

    /// <summary>
    /// Fire and forget: each keystroke starts a search, and SearchAsync drops pages that arrive
    /// after Query has moved on.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = SearchAsync(value);

    private async Task SearchAsync(string q)
    {
        // Fewer than two characters after trimming, e.g. " b ", clears the results without a
        // server call.
        if (q.Trim().Length < 2) { Results.Clear(); return; }
        await RunAsync(async () =>
        {
            var page = await _api.ProductsAsync(q, 1, 8);
            // A slower earlier request can finish after a newer one; comparing with the current
            // Query discards its stale page.
            if (q != Query) return;
            Results.Clear();
            foreach (var product in page.Items) Results.Add(product);
        });
    }

    [RelayCommand]
    private Task AddProductAsync(ProductSummaryDto? product)
    {
        if (product is not null)
        {
            // The row gets Changed so that its own edits refresh the totals.
            Lines.Add(new PurchaseLineRow(product, Changed) { TracksExpiry = product.TrackExpiry });
            // Clearing Query fires OnQueryChanged, which with an empty string only clears Results
            // again.
            Query = string.Empty;
            Results.Clear();
        }
        return Task.CompletedTask;
    }

    [RelayCommand]
    private void RemoveLine(PurchaseLineRow? line)
    {
        if (line is not null) Lines.Remove(line);
    }

    private void SetCharges(IReadOnlyList<PurchaseChargeInput> charges, string method)
    {
        Charges = charges;
        ChargesMethod = method;
        OnPropertyChanged(nameof(ChargesText));
        Changed();
    }

    [RelayCommand]
    private async Task ChargesAsync()
    {
        // The dialog gets the current charges and method plus each line's title, net and parsed
        // quantity (0 when unreadable). Charges change only if the dialog is confirmed.
        var dialog = new PurchaseChargesDialogViewModel(Charges, ChargesMethod,
            Lines.Select(l => (l.DisplayTitle, l.Net, Parse.Decimal(l.Qty) ?? 0m)).ToList());
        if (await Shell.ShowDialogAsync(dialog)) SetCharges(dialog.Confirmed, dialog.Method);
    }

    [RelayCommand]
    private void StartOver()
    {
        Lines.Clear();
        InvoiceNo = Notes = Paid = string.Empty;
        SetCharges([], "value");
        _draft = null;
        _commandId = Guid.NewGuid();
        OnPropertyChanged(nameof(Subtitle));
    }

    /// <summary>
    /// Unreadable numbers become 0. A line's own expiry is sent only when it tracks expiry and has
    /// no lots; otherwise it is null and the lots go as LotsToSend.
    /// </summary>
    private IReadOnlyList<PurchaseLineInput> Inputs() => Lines.Select(l => new PurchaseLineInput(
        l.Product.Id, l.Unit.Id, Parse.Decimal(l.Qty) ?? 0m, Parse.Decimal(l.Free) ?? 0m, Parse.Decimal(l.UnitCost) ?? 0m,
        Parse.Decimal(l.Discount) ?? 0m, l.PurchaseOrderLineId, l.TracksExpiry && !l.HasLots ? l.Expiry : null, l.Batch, l.LotsToSend)).ToList();

    /// <summary>Opens a kept draft on the form.</summary>
    public async Task LoadDraftAsync(Guid id) => await RunAsync(async () =>
    {
        // The draft is fetched before StartOver, so a failed fetch leaves the form as it was.
        // StartOver clears _draft, which is why it is set again right after.
        var draft = await _api.DraftAsync(id);
        StartOver();
        _draft = draft;
        if (draft.Purchase is { } bill)
        {
            // Uses the supplier already in the picker when there is one, else asks the server for
            // it.
            Supplier = Suppliers.FirstOrDefault(s => s.Id == bill.SupplierId) ?? await _api.SupplierAsync(bill.SupplierId);
            InvoiceNo = bill.SupplierInvoiceNo ?? string.Empty;
            Notes = bill.Notes ?? string.Empty;
            Paid = bill.PaidAmount > 0 ? Parse.Money(bill.PaidAmount) : string.Empty;
            PaidWith = bill.PaidWith ?? TenderDto.Cash;
            // Keeps the current ChargesMethod, which StartOver has just reset to "value".
            SetCharges(bill.Charges ?? [], ChargesMethod);
            foreach (var input in bill.Lines)
            {
                // One product request per line, in line order.
                var product = (await _api.ProductAsync(input.ProductId)).ToSummary(null);
                // An unknown unit id falls back to the product's first unit; zero free quantity
                // and zero discount show as empty boxes.
                Lines.Add(new PurchaseLineRow(product, Changed)
                {
                    PurchaseOrderLineId = input.PurchaseOrderLineId,
                    Unit = product.Units.FirstOrDefault(u => u.Id == input.UnitId) ?? product.Units[0],
                    Qty = Parse.Money(input.Qty),
                    Free = input.FreeQty > 0 ? Parse.Money(input.FreeQty) : string.Empty,
                    UnitCost = Parse.Money(input.UnitCost),
                    Discount = input.DiscountAmount > 0 ? Parse.Money(input.DiscountAmount) : string.Empty,
                    TracksExpiry = product.TrackExpiry,
                    ExpiryDate = input.ExpiryDate?.ToString("dd-MM-yyyy") ?? string.Empty,
                    BatchNo = input.BatchNo,
                    Lots = input.Lots,
                });
            }
        }
        OnPropertyChanged(nameof(Subtitle));
    });

    [RelayCommand]
    private async Task SaveDraftAsync()
    {
        // A draft needs only a supplier; every other field may be empty.
        if (Supplier is not { } supplier) { Shell.Notify("Choose the supplier first.", ToastKind.Warning); return; }
        var content = new PurchaseDraftContent(supplier.Id, InvoiceNo.Trim(), Inputs(), Parse.Decimal(Paid) ?? 0m, PaidWith,
            Notes.Trim(), null, Charges.Count == 0 ? null : Charges);
        await RunAsync(async () =>
        {
            // Version 0 is sent for a new draft. The returned draft replaces _draft, so the next
            // save sends its id and version.
            _draft = await _api.SaveDraftAsync(_draft?.Id ?? Guid.NewGuid(), new SaveDraftRequest("purchase", _draft?.Version ?? 0, content));
            OnPropertyChanged(nameof(Subtitle));
        }, "Draft kept on the store server: open it from Purchases to finish it.");
    }

    [RelayCommand]
    private async Task PostAsync()
    {
        if (Supplier is not { } supplier) { Shell.Notify("Choose the supplier first.", ToastKind.Warning); return; }
        if (Lines.Count == 0) { Shell.Notify("Add the goods that came in.", ToastKind.Warning); return; }
        // Expiry is checked against the store's business date rather than the PC clock.
        var today = _session.Store.BusinessDate;
        // Lines with lots are not checked here. Posting stops at the first line with an expiry
        // problem, and only that line is asked.
        foreach (var line in Lines.Where(l => !l.HasLots))
        {
            if (PurchaseLineRow.ExpiryProblem(line.TracksExpiry, line.ExpiryDate, today, line.DisplayTitle) is { } problem)
            {
                line.AskForExpiry(problem.Error, problem.Detail);
                return;
            }
        }

        var paid = Parse.Decimal(Paid) ?? 0m;
        // Blank invoice and notes become null. PaidWith is sent only when something was paid, and
        // the charges method only when there are charges.
        var request = new PostPurchaseRequest(_commandId, supplier.Id, InvoiceNo.Trim().Length == 0 ? null : InvoiceNo.Trim(), null,
            Inputs(), paid, paid > 0 ? PaidWith : null, _session.Counter.Id, Notes.Trim().Length == 0 ? null : Notes.Trim(),
            null, _draft?.Id, _draft?.Version, null, Charges.Count == 0 ? null : Charges, Charges.Count == 0 ? null : ChargesMethod);
        PurchaseDto? posted = null;
        // RunAsync reports success, and posted must also be set. Only then is the form reset and
        // the supplier and draft lists read again.
        if (await RunAsync(async () => posted = await _api.PostPurchaseAsync(request)) && posted is not null)
        {
            Shell.Notify($"{posted.Number}: goods from {supplier.Name} received, Rs {posted.Total:#,##0.00}.", ToastKind.Success);
            StartOver();
            await LoadAsync();
        }
    }
}
