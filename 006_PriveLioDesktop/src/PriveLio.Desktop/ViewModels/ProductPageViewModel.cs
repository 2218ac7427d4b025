/*
 * Shows one item's details, stock, prices and history, all fetched from the store server by this
 * page's product id. LoadAsync fetches the product, its stock and its price rows in one RunAsync,
 * then loads the open tab into its own collection through the shared Pager. Setting Product or
 * Stock re-raises the display strings that derive from them. Each command opens a dialog through
 * the shell, and a successful save or post reloads the whole page. The export reads the rows the
 * open tab has loaded.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;
using Dto = PriveLio.Contracts.V1.ProductDtos;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One item: what it is, what it is worth, and its stock story, read from the
/// server. The summary and price rules load with the page; movements and the two
/// histories load one tab at a time.</summary>
public sealed partial class ProductPageViewModel : ExportPageViewModel
{
    private readonly StoreApi _api;
    private readonly Guid _productId;

    public ProductPageViewModel(ShellViewModel shell, StoreApi api, Session session, Guid productId)
        : base(shell, session)
    {
        _api = api;
        _productId = productId;
    }

    /// <summary>Opens the page with the navigation key it answers to in the bread crumb.</summary>
    public static ProductPageViewModel For(ShellViewModel shell, Guid productId, string? navKey)
    {
        // ActivatorUtilities resolves the services the container can supply (the API and session)
        // and takes the shell and product id from the arguments given here.
        var page = ActivatorUtilities.CreateInstance<ProductPageViewModel>(
            shell.Services, shell, productId);
        // NavKey is not a constructor parameter, so it is set once the page is built.
        page.NavKey = navKey;
        return page;
    }

    public Guid ProductId => _productId;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(Subtitle), nameof(Units))]
    public partial ProductDetailDto? Product { get; set; }

    /// <summary>
    /// One change to Stock re-raises every figure and lot string below, so the view re-reads them
    /// together.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(OnHandText), nameof(OnHandCaption), nameof(ValueText),
        nameof(ValueCaption), nameof(LastSoldText), nameof(LastSoldCaption), nameof(IsLow),
        nameof(ReorderText), nameof(Lots), nameof(ShowLots), nameof(LotsCaption))]
    public partial ProductStockDto? Stock { get; set; }

    /// <summary>The stock lots by expiry date, in the item's base unit.</summary>
    public IReadOnlyList<StockLotRow> Lots =>
        (Stock?.Lots ?? []).Select(l => new StockLotRow(l, Stock!.BaseUnitCode)).ToList();

    /// <summary>
    /// False while Stock is null, so the lot list stays hidden until stock loads and for items that
    /// do not track expiry.
    /// </summary>
    public bool ShowLots => Stock?.TracksExpiry ?? false;

    public string LotsCaption
    {
        get
        {
            // Example: three lots with DaysLeft of -2, 0 and 5 count one past, giving the longer
            // caption. A lot with 0 days left does not count as past.
            var lots = Stock?.Lots;
            if (lots is not { Count: > 0 }) return "No stock in any lot.";
            var past = lots.Count(l => l.DaysLeft < 0);
            return past == 0
                ? $"{lots.Count} lots · the till sells the earliest date first."
                : $"{lots.Count} lots · {past} past their date: the till sells the earliest date"
                  + " first and will not sell past-date stock unless the shop allows it.";
        }
    }

    /// <summary>
    /// Example: title "Tea" with variant "500g" gives "Tea (500g)".
    /// </summary>
    public override string Title => Product is null ? "Item"
        : Product.Variant is null ? Product.Title : $"{Product.Title} ({Product.Variant})";

    /// <summary>
    /// Null and blank parts are dropped before joining, so an item with only a SKU and a brand
    /// shows "SKU · Brand" with no stray separators.
    /// </summary>
    public override string? Subtitle => Product is null ? null
        : string.Join(" · ", new[]
        {
            Product.Sku, Product.UrduName, Product.Brand, Product.Category,
            Product.AllowFractionalBase ? "Sold loose" : null,
            Product.Status == "discontinued" ? "Discontinued" : null,
        }.Where(s => !string.IsNullOrWhiteSpace(s)));

    /// <summary>The units this item comes in.</summary>
    public IReadOnlyList<ProductUnitRow> Units =>
        Product?.Units.Select(u => new ProductUnitRow(u)).ToList() ?? [];

    public bool CanEdit => Session.Can("catalog.edit");
    public bool CanAdjust => Session.Can("stock.adjust");

    /// <summary>Between two of this shop's own places. A shop that keeps one pile has
    /// nowhere to send an item, and the page does not offer a journey with one end
    /// missing.</summary>
    public bool CanMove => CanAdjust && Session.Shows("places");

    public bool CanSeeSales => Session.Can("reports.view");

    public bool CanSeePurchases =>
        Session.Can("purchase.post") || Session.Can("payment.make")
        || Session.Can("reports.view");

    /// <summary>The selling prices behind the line — the list rules and any quantity
    /// prices. Selling, managing prices or reading reports each opens the tab.</summary>
    public bool CanSeePrices => Session.Can("sale.post")
        || Session.Can("pricing.manage") || Session.Can("reports.view");
    public bool CanSeeCost => Session.CanSeeCost;
    /// <summary>
    /// One more column when the session may see cost.
    /// </summary>
    public int FigureColumns => CanSeeCost ? 3 : 2;

    /// <summary>
    /// Only a true value moves the tab. False is ignored, so when one tab button unchecks because
    /// another was checked, the tab just chosen is kept.
    /// </summary>
    public bool IsMovements { get => Tab == "movements"; set { if (value) Tab = "movements"; } }
    public bool IsSales { get => Tab == "sales"; set { if (value) Tab = "sales"; } }
    public bool IsPurchases { get => Tab == "purchases"; set { if (value) Tab = "purchases"; } }
    public bool IsHistory => Tab is "sales" or "purchases";

    [ObservableProperty]
    private string _tab = "movements";

    /// <summary>
    /// The generated setter calls this only when the value really changes. The tab load is
    /// discarded rather than awaited because this partial method returns void.
    /// </summary>
    partial void OnTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsMovements));
        OnPropertyChanged(nameof(IsSales));
        OnPropertyChanged(nameof(IsPurchases));
        OnPropertyChanged(nameof(IsHistory));
        _ = LoadTabAsync();
    }

    public ObservableCollection<MovementRow> Movements { get; } = [];
    public ObservableCollection<ProductHistoryRow> History { get; } = [];
    /// <summary>
    /// Rebuilt by LoadPricesAsync on every page load.
    /// </summary>
    public ObservableCollection<ProductPriceRow> Prices { get; } = [];

    /// <summary>
    /// One pager of 25 rows serves all three tabs. A tab switch loads page 1 because LoadTabAsync
    /// defaults to it.
    /// </summary>
    public Pager Pager { get; } = new(25);
    /// <summary>
    /// A plain property, so the history branch raises its change by hand after setting it.
    /// </summary>
    public string HistoryTotal { get; private set; } = string.Empty;

    /// <summary>
    /// Falls back to the product's base unit, then to an empty string, so reorder text and history
    /// totals still name a unit before stock arrives.
    /// </summary>
    private string Base => Stock?.BaseUnitCode ?? Product?.Units.FirstOrDefault(u => u.IsBase)?.Code ?? "";

    public string OnHandText => Stock is null ? "—" : $"{Fmt.Qty(Stock.OnHand)} {Stock.BaseUnitCode}";

    /// <summary>
    /// Places whose sellable plus damaged sums to zero are left out. Example: Shop 10 and Store 5
    /// with 2 damaged overall give "Shop 10 · Store 5 (2 damaged)". Operator precedence attaches
    /// the damaged note to the joined branch only.
    /// </summary>
    public string OnHandCaption => Stock is null ? string.Empty
        : Stock.Places.Count(p => p.Sellable + p.Damaged != 0) == 0 ? "None at any place"
        : string.Join(" · ", Stock.Places.Where(p => p.Sellable + p.Damaged != 0)
            .Select(p => p.Location + " " + Fmt.Qty(p.Sellable + p.Damaged))) +
            (Stock.Damaged != 0 ? $" ({Fmt.Qty(Stock.Damaged)} damaged)" : string.Empty);

    public string ValueText => Stock is null ? "—" : $"Rs {Fmt.Money(Stock.Value)}";
    /// <summary>
    /// A zero or negative average cost falls back to the plain caption.
    /// </summary>
    public string ValueCaption => Stock is { AverageCost: > 0 }
        ? $"Average cost Rs {Fmt.Money(Stock.AverageCost)} a {Stock.BaseUnitCode}" : "Stock at cost";

    public string LastSoldText => Stock?.LastSoldOn is not { } sold ? "Never sold" : Periods.Date(sold);

    /// <summary>
    /// Describes the last receipt, not the last sale. The supplier is added only when known, and
    /// the cost only alongside a supplier.
    /// </summary>
    public string LastSoldCaption =>
        Stock is { } s ? $"{(s.LastReceivedOn is { } received ? $"Last received {Periods.Date(received)}" : "Never received")}"
                         + (s.LastSupplier is null ? string.Empty : $" · {s.LastSupplier}"
                             + (s.LastCost is { } cost ? $" at Rs {Fmt.Money(cost)}" : string.Empty)) : string.Empty;

    public bool IsLow => Stock?.BelowReorderLevel == true;
    /// <summary>
    /// The low wording comes from the server's BelowReorderLevel flag, not from comparing figures
    /// here.
    /// </summary>
    public string ReorderText => Stock?.ReorderLevel is not { } level ? "No reorder level set"
        : IsLow ? $"Low: at or below the reorder level of {Fmt.Qty(level)} {Base}"
        : $"Reorder level {Fmt.Qty(level)} {Base}";

    /// <summary>
    /// Product is set before prices load, and stock before the tab, so Base already has the stock's
    /// unit when the history total is built.
    /// </summary>
    public override async Task LoadAsync()
    {
        await RunAsync(async () =>
        {
            Product = await _api.ProductAsync(_productId);
            Stock = await _api.ProductStockAsync(_productId);
            await LoadPricesAsync();
        });
        // Reloads the open tab at page 1, so any reload returns the pager to the first page.
        await LoadTabAsync();
    }

    /// <summary>
    /// Coming back to the page refetches everything, so changes made on other pages show.
    /// </summary>
    public override Task ShownAgainAsync() => LoadAsync();

    private async Task LoadPricesAsync()
    {
        // Cleared before the permission check, so a user without access sees an empty list rather
        // than stale rows.
        Prices.Clear();
        if (!CanSeePrices) return;

        // Rules other than "item" and "brand" are shown as the category's rule. A missing item
        // price shows as 0. Quantity prices are added only for sale.post, though two other
        // permissions also open the tab.
        foreach (var rule in await _api.ProductPriceListsAsync(_productId))
            Prices.Add(new ProductPriceRow(
                rule.Name,
                rule.Rule switch
                {
                    "item" => $"Own price Rs {Fmt.Money(rule.Price.GetValueOrDefault())} a {rule.UnitCode}",
                    "brand" => $"{rule.DiscountPercent:0.##}% off (the brand's rule)",
                    _ => $"{rule.DiscountPercent:0.##}% off (the category's rule)",
                },
                rule.Customers == 1 ? "1 customer" : $"{rule.Customers} customers",
                rule.InForce));

        // The quantity prices that mention this item, each the rate from its first
        // quantity up, shown beside the lists.
        if (Session.Can("sale.post"))
            foreach (var b in await _api.QuantityBreaksAsync(_productId))
                Prices.Add(new ProductPriceRow("Quantity price",
                    $"From {Fmt.Qty(b.MinQty)} {b.UnitCode}: Rs {Fmt.Money(b.Price)} a {b.UnitCode}",
                    b.StandardPrice is { } standard ? $"List price Rs {Fmt.Money(standard)}" : null,
                    b.InForce));
    }

    /// <summary>Movements and the two histories are three different queries over the same
    /// book, loaded one tab at a time.</summary>
    private Task LoadTabAsync(int page = 1) => RunAsync(async () =>
    {
        // Only the product filter is set; the other filters are passed as null.
        if (Tab == "movements")
        {
            var result = await _api.StockMovementsAsync(null, null, null, _productId, null, null, page, Pager.PageSize);
            Movements.Clear();
            foreach (var m in result.Items) Movements.Add(new MovementRow(m));
            // The pager takes the page the server returned, so the next and previous commands step
            // from that.
            Pager.Update(result.Page, result.Total);
        }
        else if (Tab == "sales" && !CanSeeSales || Tab == "purchases" && !CanSeePurchases)
        {
            // Reads as (sales and no sales right) or (purchases and no purchase right). Such a tab
            // is emptied without asking the server.
            History.Clear();
            Pager.Update(1, 0);
        }
        else
        {
            // The tab name itself is sent as the kind of history wanted. The flag passed to each
            // row marks sales rows.
            var result = await _api.ProductHistoryAsync(_productId, Tab, null, null, page, Pager.PageSize);
            History.Clear();
            foreach (var r in result.Items) History.Add(new ProductHistoryRow(r, Tab == "sales"));
            Pager.Update(result.Page, result.Total);
            // Example: 1234 sales lines, 56 kg, Rs 7890 give "1,234 bill lines · 56 kg net of
            // returns · Rs 7,890", with quantity and money as Fmt renders them. No lines gives an
            // empty total.
            HistoryTotal = result.Total == 0 ? string.Empty
                : $"{result.Total:#,##0} {(Tab == "sales" ? "bill lines" : "purchase lines")}"
                  + $" · {Fmt.Qty(result.BaseQty)} {Base}"
                  + (Tab == "sales" ? " net of returns" : string.Empty)
                  + $" · Rs {Fmt.Money(result.Net)}";
            OnPropertyChanged(nameof(HistoryTotal));
        }
    });

    /// <summary>
    /// Relative to the page last loaded, and always for the open tab's query.
    /// </summary>
    [RelayCommand]
    private Task NextPageAsync() => LoadTabAsync(Pager.Page + 1);

    [RelayCommand]
    private Task PreviousPageAsync() => LoadTabAsync(Pager.Page - 1);

    [RelayCommand]
    private async Task OpenHistoryAsync(ProductHistoryRow? row)
    {
        if (row is null) return;
        // A sale opens its own detail page. A purchase goes through the purchases page and opens
        // the document only if that page is current after navigating.
        if (row.IsSale)
        {
            var page = ActivatorUtilities.CreateInstance<SaleDetailViewModel>(Shell.Services,
                Shell, row.R.DocumentId);
            await Shell.OpenAsync(page);
        }
        else
        {
            await Shell.NavigateAsync("purchases");
            if (Shell.Page is PurchasesViewModel purchases)
                await purchases.OpenAsync(row.R.DocumentId);
        }
    }

    /// <summary>
    /// Single throws unless exactly one unit is marked base. The summary carries that unit's retail
    /// price.
    /// </summary>
    public static ProductSummaryDto Summary(ProductDetailDto p) =>
        Dto.ToSummary(p, p.Units.Single(u => u.IsBase).RetailPrice);

    [RelayCommand]
    private async Task EditAsync()
    {
        if (Product is null) return;
        var editor = new ProductEditorViewModel(_api, Product, Shell.Store.Fiscal.Mode == "pral",
            false, false) { ShowDialog = Shell.ShowDialogAsync };
        // A null BillingScales counts as none.
        editor.CountedScaleCodes = Shell.Store.BillingScales is > 0;
        await editor.LoadAsync();
        // Only a confirmed dialog reaches here, and this path reads editor.Saved as already set.
        if (await Shell.ShowDialogAsync(editor))
        {
            Shell.Notify($"{editor.Saved!.Title} saved.", ToastKind.Success);
            await LoadAsync();
        }
    }

    /// <summary>Opens a stock count with this one item on it.</summary>
    [RelayCommand]
    private async Task AdjustAsync()
    {
        if (Product is null) return;
        // The dialog opens as an increase with this item already added.
        var dialog = new StockAdjustmentDialogViewModel(_api, AdjustmentKindDto.Increase);
        dialog.AddProductCommand.Execute(Summary(Product));
        if (await Shell.ShowDialogAsync(dialog) && dialog.Posted is { } posted)
        {
            // The value is named only to sessions that may see cost.
            Shell.Notify(CanSeeCost
                ? $"{posted.Number} posted · value Rs {posted.ValueTotal:#,##0.00}."
                : $"{posted.Number} posted.", ToastKind.Success);
            await LoadAsync();
        }
        else if (dialog.DraftSaved is not null)
            Shell.Notify("Draft saved on the store server; finish it from Stock adjustments › "
                +"Drafts. Nothing is posted yet.", ToastKind.Success);
    }

    [RelayCommand]
    private async Task MoveAsync()
    {
        if (Product is null) return;
        var dialog = new TransferDialogViewModel(_api, CanSeeCost);
        // The flag is true when there is no shop-floor place or it holds no sellable stock.
        await dialog.LoadAsync(Stock?.Places.FirstOrDefault(p => p.IsShopFloor)?.Sellable is not > 0);
        dialog.Lines.Add(new AdjustmentLineRow(Summary(Product)));
        if (await Shell.ShowDialogAsync(dialog) && dialog.Posted is { } moved)
        {
            Shell.Notify($"{moved.Number}: moved from {moved.From} to {moved.To}.", ToastKind.Success);
            await LoadAsync();
        }
    }

    [RelayCommand]
    private async Task LabelsAsync()
    {
        if (Product is null) return;
        // The item's summary goes in as the only entry, paired with 1.
        var dialog = new LabelDialogViewModel(_api, [(Summary(Product), 1)],
            Session.Store.Labels, Session.Printing);
        if (await Shell.ShowDialogAsync(dialog)) Shell.Notify(dialog.Outcome, ToastKind.Success);
    }

    /// <summary>
    /// Example: SKU "A-12" gives "Item A-12".
    /// </summary>
    protected override string FileStem => Product is null ? "Item" : $"Item {Product.Sku}";

    protected override Task<ReportDocument?> ReportAsync()
    {
        // No report until both product and stock have loaded. The lists passed hold only the rows
        // of the page now loaded.
        if (Product is not { } product || Stock is not { } stock)
            return Task.FromResult<ReportDocument?>(null);
        // The open tab decides what gets written: the ledger or one history.
        return Task.FromResult<ReportDocument?>(StockReportDocs.Product(product, stock,
            Tab, Movements.Select(m => m.M).ToList(), History.Select(h => h.R).ToList(),
            CanSeeCost));
    }
}
