/*
 * Drives a dialog for one supplier's purchase orders: it lists them, shows the selected order's
 * detail, drafts and creates new orders from a product search, closes orders, and hands an order
 * off for receiving. Loading fills Orders. Setting Selected fetches Detail, and each Detail change
 * re-announces CanReceive and ShowsDetail. Typing in Query searches into Results, and picking a
 * result adds a draft row whose edits refresh DraftTotal. Creating checks every row and the
 * expected date before posting.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Buy: the purchase orders with one supplier — ordered, partly received, closed.
/// Orders are drafted from a product search (a line carries product + unit + cost), and
/// arriving stock is RECEIVED against their quantities here.
/// </summary>
public sealed partial class PurchaseOrdersDialogViewModel : DialogViewModel
{
    private readonly StoreApi api;
    private readonly SupplierDto supplier;
    /// <summary>
    /// Sent as the command id on create. Only NewOrder replaces it, so repeated Create attempts on
    /// the same draft, such as after a failed call, reuse the same id.
    /// </summary>
    private Guid _createCommand = Guid.NewGuid();

    public PurchaseOrdersDialogViewModel(StoreApi api, SupplierDto supplier)
    {
        this.api = api;
        this.supplier = supplier;
    }

    public override string Title => $"Purchase orders: {supplier.Name}";

    public override double Width => 1060;

    [ObservableProperty]
    private bool showAll;

    /// <summary>
    /// Reloads with the "all" filter when true and "open" otherwise, without awaiting the load.
    /// </summary>
    partial void OnShowAllChanged(bool value) => _ = LoadAsync();

    [ObservableProperty] private PurchaseOrderDto? selected;
    [ObservableProperty] private PurchaseOrderDto? detail;
    [ObservableProperty] private bool creating;

    [ObservableProperty] private string query = string.Empty;
    [ObservableProperty] private string expected = string.Empty;
    [ObservableProperty] private string notes = string.Empty;
    [ObservableProperty] private string closeReason = string.Empty;

    public ObservableCollection<PurchaseOrderDto> Orders { get; } = [];
    public ObservableCollection<OrderDraftRow> Draft { get; } = [];
    public ObservableCollection<ProductSummaryDto> Results { get; } = [];

    /// <summary>
    /// This is computed, so OnDetailChanged must raise its change notice.
    /// </summary>
    public bool CanReceive
        => Detail is { Status: "open" or "partly_received" };

    public bool ShowsDetail => !Creating && Detail is not null;

    /// <summary>The order to receive stock against; set before the dialog completes.</summary>
    public PurchaseOrderDto? ReceiveOrder { get; private set; }

    /// <summary>
    /// Each row's quantity times cost is rounded to two decimals, away from zero, and then summed.
    /// A field that doesn't parse counts as 0. For example, 3 × 1.005 = 3.015 becomes 3.02.
    /// </summary>
    public decimal DraftTotal => Draft.Sum(r =>
        Math.Round((Parse.Decimal(r.Qty) ?? 0) * (Parse.Decimal(r.UnitCost) ?? 0), 2, MidpointRounding.AwayFromZero));

    public async Task LoadAsync(Guid? select = null)
        => await TryAsync(async () =>
        {
            // An explicit id wins over the current selection. This lets a reload land on a
            // just-created order.
            var keep = select ?? Selected?.Id;
            Orders.Clear();
            foreach (var o in await api.PurchaseOrdersAsync(ShowAll ? "all" : "open", supplier.Id))
                Orders.Add(o);

            // Falls back to the first order when the kept id is gone. Assigning Selected triggers
            // the detail fetch in OnSelectedChanged.
            Selected = Orders.FirstOrDefault(o => o.Id == keep) ?? Orders.FirstOrDefault();
            // OnSelectedChanged returns early on null, so an empty list must clear Detail here.
            if (Selected is null) Detail = null;
        });

    partial void OnQueryChanged(string value) => _ = SearchAsync(value);

    private async Task SearchAsync(string q)
    {
        // Fewer than two non-space characters clears the results without calling the API.
        if (q.Trim().Length < 2)
        {
            Results.Clear();
            return;
        }

        await TryAsync(async () =>
        {
            var page = await api.ProductsAsync(q, page: 1, pageSize: 8);
            // Drops this response if Query changed while it was awaited.
            if (q != Query) return; // a newer search is in flight
            Results.Clear();
            foreach (var p in page.Items) Results.Add(p);
        });
    }

    partial void OnSelectedChanged(PurchaseOrderDto? value)
    {
        if (value is null) return;
        // Choosing an order leaves draft mode.
        Creating = false;
        _ = TryAsync(async () => Detail = await api.PurchaseOrderAsync(value.Id));
    }

    partial void OnDetailChanged(PurchaseOrderDto? value)
    {
        OnPropertyChanged(nameof(CanReceive));
        OnPropertyChanged(nameof(ShowsDetail));
    }

    partial void OnCreatingChanged(bool value) => OnPropertyChanged(nameof(ShowsDetail));

    [RelayCommand]
    private void NewOrder()
    {
        Creating = true;
        Draft.Clear();
        _createCommand = Guid.NewGuid();
        OnPropertyChanged(nameof(DraftTotal));
    }

    [RelayCommand]
    private void AddProduct(ProductSummaryDto? product)
    {
        // A product with no purchasable unit is ignored.
        if (product is null || !product.Units.Any(u => u.IsPurchasable)) return;
        var row = new OrderDraftRow(product);
        // Edits to a row's quantity or cost re-announce the total.
        row.PropertyChanged += (_, _) => OnPropertyChanged(nameof(DraftTotal));
        Draft.Add(row);
        // Clearing Query also starts SearchAsync with an empty string, which just clears Results.
        Query = string.Empty;
        Results.Clear();
        OnPropertyChanged(nameof(DraftTotal));
    }

    [RelayCommand]
    private void RemoveDraft(OrderDraftRow? row)
    {
        if (row is null) return;
        Draft.Remove(row);
        OnPropertyChanged(nameof(DraftTotal));
    }

    [RelayCommand]
    private async Task CreateAsync()
    {
        var lines = new List<PurchaseOrderLineInput>();
        foreach (var row in Draft)
        {
            // One bad row aborts the whole create and names the row in Error. Quantity must parse
            // and be above zero; cost only has to parse.
            if (Parse.Decimal(row.Qty) is not { } qty || qty <= 0
                || Parse.Decimal(row.UnitCost) is not { } cost)
            {
                Error = $"Check the quantity and cost of {row.DisplayTitle}.";
                return;
            }
            lines.Add(new PurchaseOrderLineInput(row.Product.Id, row.Unit.Id, qty, cost));
        }

        DateOnly? date = null;
        if (!string.IsNullOrWhiteSpace(Expected))
        {
            if (Parse.Date(Expected) is not { } d)
            {
                Error = "Type the expected date like 15-10-2026, or leave it empty.";
                return;
            }
            date = d;
        }

        PurchaseOrderDto? created = null;
        // The reload runs only when TryAsync reports success and a result came back. The draft
        // rows are kept until NewOrder clears them. Blank notes are sent as null, otherwise
        // trimmed.
        if (await TryAsync(async () => created = await api.CreatePurchaseOrderAsync(new(
                _createCommand, supplier.Id, lines, date,
                string.IsNullOrWhiteSpace(Notes) ? null : Notes.Trim())))
            && created is not null)
        {
            Creating = false;
            Expected = Notes = string.Empty;
            await LoadAsync(created.Id);
        }
    }

    [RelayCommand]
    private async Task CloseOrderAsync()
    {
        var order = Detail;
        if (order is null) return;
        // Detail takes the server's returned order. The list is then reloaded, trying to keep this
        // order selected.
        if (await TryAsync(async () => Detail = await api.ClosePurchaseOrderAsync(order.Id, new(CloseReason))))
        {
            CloseReason = string.Empty;
            await LoadAsync(order.Id);
        }
    }

    [RelayCommand]
    private void Receive()
    {
        var order = Detail;
        // Repeats the CanReceive check, since the command can run whatever the button state.
        if (order is not { Status: "open" or "partly_received" }) return;
        ReceiveOrder = order;
        Complete();
    }

    /// <summary>The quantity still to receive, in the line's unit.</summary>
    public static string Outstanding(PurchaseOrderLineDto l)
        => (l.Outstanding / l.Factor).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
}
