/*
 * Runs the prices page, which has three tabs: customer price lists, per-product quantity breaks
 * and promotions. LoadAsync fills the brand and category choices first, then reloads all three
 * collections in sequence. A price list is edited locally in the bound properties. Show copies a
 * server list into the editor, NewList clears it, and SaveListAsync sends the whole list, updating
 * when an id is held and creating otherwise. Quantity breaks are saved by resending a product's
 * complete set. Promotions are created, edited and ended through dialogs. Both product searches
 * share one helper that discards responses to outdated queries.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Prices: named price lists that give customers on them a price per
/// product per unit and discounts per brand or category; quantity breaks
/// per item and unit; and promotions, a share off between two dates,
/// endable early.
/// </summary>
public sealed partial class PricingViewModel : PageViewModel
{
    /// <summary>
    /// Holds "lists", "breaks" or "promotions". The three Is* properties below act as radio buttons
    /// over it, and setting one to false does nothing, so only the button being checked changes the
    /// tab.
    /// </summary>
    [ObservableProperty] private string _tab;

    private readonly StoreApi api;
    private readonly Session session;

    public PricingViewModel(ShellViewModel shell, StoreApi api, Session session) : base(shell)
    {
        this.api = api;
        this.session = session;
        // The page opens on lists only when the session shows price lists; otherwise it opens on
        // breaks.
        _tab = session.Shows("price_lists") ? "lists" : "breaks";
    }

    public override string Title => "Prices";
    public override string Subtitle => "Price lists for customers, quantity breaks and promotions";

    public bool CanManage => session.Can("pricing.manage");

    public bool ShowLists => session.Shows("price_lists");
    public bool ShowPromotions => session.Shows("promotions");

    public bool IsLists { get => Tab == "lists"; set { if (value) { Tab = "lists"; } } }
    public bool IsBreaks { get => Tab == "breaks"; set { if (value) { Tab = "breaks"; } } }
    public bool IsPromotions { get => Tab == "promotions"; set { if (value) { Tab = "promotions"; } } }

    /// <summary>
    /// All three flags are raised so the old tab's flag turns false as the new one turns true.
    /// </summary>
    partial void OnTabChanged(string value)
    {
        OnPropertyChanged(nameof(IsLists));
        OnPropertyChanged(nameof(IsBreaks));
        OnPropertyChanged(nameof(IsPromotions));
    }

    public ObservableCollection<BrandDto> Brands { get; } = new();
    public ObservableCollection<string> Categories { get; } = new();

    /// <summary>
    /// Brands and categories load before the reloads, so RuleBrand and RuleCategory default to the
    /// first entry, or null when the list is empty.
    /// </summary>
    public override Task LoadAsync() => RunAsync(async () =>
    {
        Brands.Clear();
        foreach (var brand in await api.BrandsAsync()) { Brands.Add(brand); }
        Categories.Clear();
        foreach (var category in await api.CategoriesAsync()) { Categories.Add(category); }
        RuleBrand = Brands.FirstOrDefault();
        RuleCategory = Categories.FirstOrDefault();
        await ReloadListsAsync();
        await ReloadBreaksAsync();
        await ReloadPromotionsAsync();
    });

    // ------------------------------------------------------------ price lists

    private Guid? _listId;
    /// <summary>
    /// _listId is null while the editor holds an unsaved list. _listVersion goes into the save
    /// request and is null on create.
    /// </summary>
    private int? _listVersion;

    [ObservableProperty] private PriceListSummaryDto? _selectedList;
    [ObservableProperty] private bool _editing;
    [ObservableProperty] private string _listName = string.Empty;
    [ObservableProperty] private string _listFrom = string.Empty;
    [ObservableProperty] private string _listTo = string.Empty;
    [ObservableProperty] private bool _listActive = true;
    [ObservableProperty] private string _listNotes = string.Empty;
    [ObservableProperty] private string _listCustomers = string.Empty;
    [ObservableProperty] private string _itemQuery = string.Empty;
    [ObservableProperty] private bool _ruleForBrand = true;
    [ObservableProperty] private BrandDto? _ruleBrand;
    [ObservableProperty] private string? _ruleCategory;
    [ObservableProperty] private string _rulePercent = string.Empty;

    public ObservableCollection<PriceListSummaryDto> Lists { get; } = new();
    public ObservableCollection<PriceListItemRow> Items { get; } = new();
    public ObservableCollection<PriceListRuleRow> Rules { get; } = new();
    public ObservableCollection<ProductSummaryDto> ItemResults { get; } = new();

    /// <summary>
    /// This depends on a plain field, so Show and NewList raise its change by hand.
    /// </summary>
    public string EditorTitle => _listId is null ? "New price list" : ListName;

    partial void OnSelectedListChanged(PriceListSummaryDto? value)
    {
        // No fetch happens for a null selection or for the list already open. After
        // ReloadListsAsync re-selects a just-saved list, the editor is therefore not reloaded over
        // itself.
        if (value is not null && value.Id != _listId)
        {
            _ = RunAsync(async () => Show(await api.PriceListAsync(value.Id)));
        }
    }

    partial void OnItemQueryChanged(string value)
    {
        // The getter lets the search ignore a late response once ItemQuery has moved on.
        _ = SearchAsync(value, ItemResults, () => ItemQuery);
    }

    private async Task ReloadListsAsync()
    {
        // The open list's id is captured before the list is refilled, so the same list can be
        // selected again afterwards.
        var keep = _listId;
        Lists.Clear();
        foreach (var list in await api.PriceListsAsync()) { Lists.Add(list); }
        if (keep is { } id && Lists.FirstOrDefault(l => l.Id == id) is { } existing)
        {
            // Keep showing the list just saved.
            SelectedList = existing;
        }
        else if (!Editing)
        {
            // With nothing open and the editor not in use, the first list is selected, and the
            // selection handler loads it. An unsaved new list in the editor is left alone.
            SelectedList = Lists.FirstOrDefault();
        }
    }

    private void Show(PriceListDto list)
    {
        _listId = list.Id;
        _listVersion = list.Version;
        ListName = list.Name;
        // Dates are shown as day-month-year with the invariant culture, e.g. 1 October 2026
        // becomes "01-10-2026", the form the save warnings ask for.
        ListFrom = list.EffectiveFrom.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        ListTo = list.EffectiveTo is { } to
            ? to.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture)
            : string.Empty;
        ListActive = list.IsActive;
        ListNotes = list.Notes ?? string.Empty;
        ListCustomers = list.Customers.Count == 0
            ? "No customers are on this list yet. Choose it in a customer's details (Khata, Edit)."
            : "Customers on this list: " + string.Join(", ", list.Customers);

        Items.Clear();
        foreach (var item in list.Items)
        {
            // A saved item gets a single UnitDto built from its own unit fields, so its row offers
            // only the unit it is priced in.
            Items.Add(new PriceListItemRow(
                item.ProductId, item.Title, item.Variant,
                [new UnitDto(item.UnitId, item.UnitCode, item.UnitName, 1m, true, true, true, null, null, [])],
                item.UnitId, item.Price, item.StandardPrice));
        }
        Rules.Clear();
        foreach (var rule in list.Rules)
        {
            // The label falls back to "Category: " plus the category when the rule has no brand
            // name.
            Rules.Add(new PriceListRuleRow(rule.BrandId, rule.Category, rule.BrandName ?? ("Category: " + rule.Category), rule.DiscountPercent));
        }
        // Editing marks the editor open, which also stops ReloadListsAsync from replacing it with
        // the first list.
        Editing = true;
        OnPropertyChanged(nameof(EditorTitle));
    }

    [RelayCommand]
    private void NewList()
    {
        _listId = null;
        _listVersion = null;
        SelectedList = null;
        ListName = string.Empty;
        // A new list starts at the store's business date and has no end date.
        ListFrom = session.Store.BusinessDate.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture);
        ListTo = string.Empty;
        ListActive = true;
        ListNotes = string.Empty;
        ListCustomers = "After saving, choose this list in a customer's details (Khata, Edit).";
        Items.Clear();
        Rules.Clear();
        Editing = true;
        OnPropertyChanged(nameof(EditorTitle));
    }

    private async Task SearchAsync(string q, ObservableCollection<ProductSummaryDto> into, Func<string> current)
    {
        // Queries under two characters after trimming, such as " b ", clear the results without
        // calling the API.
        if (q.Trim().Length < 2)
        {
            into.Clear();
            return;
        }
        await RunAsync(async () =>
        {
            var result = await api.ProductsAsync(q, 1, 8);
            // If the property has changed since this request started, the response is dropped, so
            // older results never overwrite newer ones.
            if (q != current()) { return; }
            into.Clear();
            foreach (var product in result.Items) { into.Add(product); }
        });
    }

    [RelayCommand]
    private void AddItem(ProductSummaryDto product)
    {
        if (product is null) { return; }
        // Single throws unless the product has exactly one base unit. The row starts on that unit
        // with no price and the unit's retail price as the standard price.
        var baseUnit = product.Units.Single(u => u.IsBase);
        Items.Add(new PriceListItemRow(
            product.Id, product.Title, product.Variant, product.Units,
            baseUnit.Id, null, baseUnit.RetailPrice));
        ItemQuery = string.Empty;
        ItemResults.Clear();
    }

    [RelayCommand]
    private void RemoveItem(PriceListItemRow row) => Items.Remove(row);

    [RelayCommand]
    private void AddRule()
    {
        // The percent must lie strictly between 0 and 100. "0" and "100" are rejected, while
        // "12.5" passes if Parse.Decimal reads it.
        if (Parse.Decimal(RulePercent) is not { } percent || percent <= 0 || percent >= 100)
        {
            Shell.Notify("Enter the discount as a percentage, for example 10.", ToastKind.Warning);
            return;
        }
        // RuleForBrand decides which selector is used; the other one is ignored even when it is
        // set.
        if (RuleForBrand && RuleBrand is { } brand)
        {
            Rules.Add(new PriceListRuleRow(brand.Id, null, brand.Name, percent));
        }
        else if (!RuleForBrand && !string.IsNullOrWhiteSpace(RuleCategory))
        {
            Rules.Add(new PriceListRuleRow(null, RuleCategory.Trim(), "Category: " + RuleCategory.Trim(), percent));
        }
        else
        {
            Shell.Notify("Choose the brand or category the discount is for.", ToastKind.Warning);
            return;
        }
        // The percent is cleared only after a rule is added, so a warning leaves the typed value
        // in place.
        RulePercent = string.Empty;
    }

    [RelayCommand]
    private void RemoveRule(PriceListRuleRow row) => Rules.Remove(row);

    [RelayCommand]
    private async Task SaveListAsync()
    {
        // Validation stops at the first bad field, shows a warning and sends nothing.
        if (Parse.Date(ListFrom) is not { } from)
        {
            Shell.Notify("Enter the start date as day-month-year, e.g. 01-10-2026.", ToastKind.Warning);
            return;
        }
        DateOnly? to = null;
        if (!string.IsNullOrWhiteSpace(ListTo))
        {
            if (Parse.Date(ListTo) is not { } parsedTo)
            {
                Shell.Notify("Enter the end date as day-month-year, or leave it empty.", ToastKind.Warning);
                return;
            }
            to = parsedTo;
        }
        var items = new List<PriceListItemInput>();
        foreach (var row in Items)
        {
            // Each item price must parse and be above zero.
            if (Parse.Decimal(row.Price) is not { } price || price <= 0)
            {
                Shell.Notify("Check the price of " + row.DisplayTitle + ".", ToastKind.Warning);
                return;
            }
            items.Add(new PriceListItemInput(row.ProductId, row.Unit.Id, price));
        }
        var rules = new List<PriceListRuleInput>();
        foreach (var row in Rules)
        {
            // Rule percents are only checked for parsing here; the range check happens in AddRule.
            if (Parse.Decimal(row.Percent) is not { } percent)
            {
                Shell.Notify("Check the discount for " + row.Label + ".", ToastKind.Warning);
                return;
            }
            rules.Add(new PriceListRuleInput(row.BrandId, row.Category, percent));
        }

        var request = new SavePriceListRequest(ListName, from, to, ListActive, ListNotes, items, rules, _listVersion);
        PriceListDto? saved = null;
        // RunAsync's boolean result gates the follow-up steps. saved is assigned only inside the
        // lambda, so it is read only when RunAsync returned true.
        if (await RunAsync(async () =>
            {
                saved = _listId is { } id
                    ? await api.UpdatePriceListAsync(id, request)
                    : await api.CreatePriceListAsync(request);
            }))
        {
            // Show runs before the reload so _listId already holds the saved id. ReloadListsAsync
            // then re-selects that list without fetching it again.
            Show(saved!);
            await RunAsync(ReloadListsAsync);
            // When the saved list is not yet in force, the message adds "once it is in force".
            Shell.Notify(saved!.Name + " saved. It applies to the next bill of its customers" + (saved.InForce ? "" : " once it is in force") + ".", ToastKind.Success);
        }
    }

    // ---------------------------------------------------------- quantity breaks

    [ObservableProperty] private string _breakQuery = string.Empty;
    [ObservableProperty] private ProductSummaryDto? _breakProduct;
    [ObservableProperty] private UnitDto? _breakUnit;
    [ObservableProperty] private string _breakMinQty = string.Empty;
    [ObservableProperty] private string _breakPrice = string.Empty;

    public ObservableCollection<QuantityBreakDto> Breaks { get; } = new();
    public ObservableCollection<ProductSummaryDto> BreakResults { get; } = new();

    /// <summary>
    /// The variant goes in parentheses, e.g. "Rice" with "5 kg" becomes "Rice (5 kg)", and the
    /// result is passed through BidiText.Safe.
    /// </summary>
    public string BreakProductText => BreakProduct is null
        ? "Search for an item first"
        : BidiText.Safe(BreakProduct.Variant is null
            ? BreakProduct.Title
            : BreakProduct.Title + " (" + BreakProduct.Variant + ")");

    partial void OnBreakQueryChanged(string value)
    {
        // The same search helper as the item search, feeding BreakResults.
        _ = SearchAsync(value, BreakResults, () => BreakQuery);
    }

    partial void OnBreakProductChanged(ProductSummaryDto? value)
    {
        OnPropertyChanged(nameof(BreakProductText));
    }

    private async Task ReloadBreaksAsync()
    {
        Breaks.Clear();
        foreach (var b in await api.QuantityBreaksAsync()) { Breaks.Add(b); }
    }

    [RelayCommand]
    private void PickBreakProduct(ProductSummaryDto product)
    {
        if (product is null) { return; }
        // If every unit is a base unit, the first unit is used instead of a bigger one.
        BreakProduct = product;
        // A volume break is normally on the bigger unit.
        BreakUnit = product.Units.FirstOrDefault(u => !u.IsBase) ?? product.Units[0];
        BreakQuery = string.Empty;
        BreakResults.Clear();
    }

    [RelayCommand]
    private async Task AddBreakAsync()
    {
        if (BreakProduct is not { } product || BreakUnit is not { } unit)
        {
            Shell.Notify("Search for the item first.", ToastKind.Warning);
            return;
        }
        // The quantity and the price only need to parse; no range is checked here.
        if (Parse.Decimal(BreakMinQty) is not { } min || Parse.Decimal(BreakPrice) is not { } price)
        {
            Shell.Notify("Enter the quantity it starts from and the price per unit.", ToastKind.Warning);
            return;
        }
        // Keep this item's other breaks as they are - the set is replaced whole.
        var existing = Breaks.Where(b => b.ProductId == product.Id)
            .Select(b => new QuantityBreakInput(b.UnitId, b.MinQty, b.Price, b.EffectiveFrom, b.EffectiveTo));
        if (await RunAsync(async () =>
            {
                // The existing query is deferred and is enumerated by ToList here, before the
                // reload clears Breaks. The new break is sent without dates.
                await api.SaveQuantityBreaksAsync(product.Id, new SaveQuantityBreaksRequest(
                    existing.Append(new QuantityBreakInput(unit.Id, min, price, null, null)).ToList()));
            }))
        {
            BreakMinQty = string.Empty;
            BreakPrice = string.Empty;
            await RunAsync(ReloadBreaksAsync);
            // For example, min 12 and price 1250 give "From 12 …, Rs 1,250.00 each".
            Shell.Notify($"From {min:0.###} {unit.Name}, {product.Title} is Rs {price:#,##0.00} each (when that is lower).", ToastKind.Success);
        }
    }

    [RelayCommand]
    private async Task RemoveBreakAsync(QuantityBreakDto row)
    {
        if (row is null) { return; }
        // Every other break of the same product is resent. When the removed row was the product's
        // only break, an empty set is sent.
        var rest = Breaks.Where(b => b.ProductId == row.ProductId && b.Id != row.Id)
            .Select(b => new QuantityBreakInput(b.UnitId, b.MinQty, b.Price, b.EffectiveFrom, b.EffectiveTo))
            .ToList();
        if (await RunAsync(async () => await api.SaveQuantityBreaksAsync(row.ProductId,
                new SaveQuantityBreaksRequest(rest))))
        {
            await RunAsync(ReloadBreaksAsync);
        }
    }

    // -------------------------------------------------------------- promotions

    public ObservableCollection<PromotionDto> Promotions { get; } = new();

    [ObservableProperty] private bool _showFinished;
    /// <summary>
    /// Toggling the option reloads the promotions, passing ShowFinished to the API.
    /// </summary>
    partial void OnShowFinishedChanged(bool value) { _ = RunAsync(ReloadPromotionsAsync); }

    private async Task ReloadPromotionsAsync()
    {
        Promotions.Clear();
        foreach (var p in await api.PromotionsAsync(ShowFinished)) { Promotions.Add(p); }
    }

    [RelayCommand]
    private Task NewPromotionAsync() => PromotionAsync(null);

    [RelayCommand]
    private Task EditPromotionAsync(PromotionDto promotion)
        => promotion is null ? Task.CompletedTask : PromotionAsync(promotion);

    private async Task PromotionAsync(PromotionDto? existing)
    {
        // The dialog receives the shared brand and category collections, the business date, and
        // whether the user may sell below cost.
        var dialog = new PromotionDialogViewModel(api, existing, Brands, Categories, session.Store.BusinessDate,
            session.Can("sale.below_cost"));
        if (await Shell.ShowDialogAsync(dialog))
        {
            await RunAsync(ReloadPromotionsAsync);
            // Saved is read only after the dialog returned true.
            Shell.Notify($"{dialog.Saved.Name}: {dialog.Saved.DiscountPercent:0.##}% off, {dialog.Saved.StartsOn:dd-MM-yyyy} to {dialog.Saved.EndsOn:dd-MM-yyyy}.", ToastKind.Success);
        }
    }

    [RelayCommand]
    private async Task EndPromotionAsync(PromotionDto promotion)
    {
        if (promotion is null) { return; }
        var dialog = new ReasonDialogViewModel(
            "End " + promotion.Name + " now",
            "The next bills are at ordinary prices. Bills already made keep their price.",
            "End promotion",
            "Why it ends early, e.g. stock cleared");
        // Cancelling the reason dialog leaves the promotion running.
        if (!await Shell.ShowDialogAsync(dialog)) { return; }
        // The reason typed in the dialog is sent with the request, and promotions are reloaded
        // only on success.
        if (await RunAsync(async () => await api.EndPromotionAsync(promotion.Id, new EndPromotionRequest(dialog.Reason))))
        {
            await RunAsync(ReloadPromotionsAsync);
        }
    }
}
