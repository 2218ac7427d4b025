using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// Which areas of the program a shop's preset shows.
/// </summary>
public static class PresetAreas
{
    public const string Places = "places";
    public const string StockCounts = "stock_counts";
    public const string PurchaseOrders = "purchase_orders";
    public const string PriceLists = "price_lists";
    public const string Promotions = "promotions";
    public const string BranchTransfers = "branch_transfers";
    public const string SupplierReturns = "supplier_returns";

    /// <summary>True when <paramref name="area"/> is shown: no preset yet, every feature shown, or listed.</summary>
    public static bool Shows(StorePresetDto? preset, string area) =>
        preset is null || preset.ShowAllFeatures || preset.Areas.Contains(area);

    /// <summary>The words the shop sees for an area.</summary>
    public static string Label(string area) => area switch
    {
        Places => "Godown and other places (Move stock)",
        StockCounts => "Stock counts",
        PurchaseOrders => "Purchase orders",
        PriceLists => "Price lists",
        Promotions => "Promotions",
        BranchTransfers => "Sending stock between branches",
        SupplierReturns => "Returns to suppliers",
        _ => area,
    };

    /// <summary>One string that changes whenever the set of shown areas does.</summary>
    public static string Key(StorePresetDto? preset) =>
        preset is null ? "*" : preset.ShowAllFeatures ? "all" : string.Join(',', preset.Areas.Order(StringComparer.Ordinal));
}

/// <summary>One row of the change-the-setting list: a code, what the owner sees, and what the shop is told.</summary>
public sealed record PresetChoice(string Code, string Name, string Summary)
{
    /// <summary>The general store preset.</summary>
    public const string DefaultCode = "general_store";

    /// <summary>Known before the server answers, so the form is never blank. The server's answer replaces
    /// these.</summary>
    public static IReadOnlyList<PresetChoice> Known { get; } =
        PriveLio.Domain.Store.StorePresets.All.Select(p => new PresetChoice(p.Code, p.Name, p.Summary)).ToList();

    public static IReadOnlyList<PresetChoice> From(IReadOnlyList<StorePresetChoiceDto>? choices) =>
        choices?.Select(c => new PresetChoice(c.Code, c.Name, c.Summary)).ToList() ?? new();

    /// <summary>The areas a code stands for. An unknown code shows every area rather than hiding one.</summary>
    public static IReadOnlyList<string> AreasOf(string code) =>
        PriveLio.Domain.Store.StorePresets.IsKnown(code)
            ? PriveLio.Domain.Store.StorePresets.For(code).Areas
            : PriveLio.Domain.Store.StorePresets.AllAreas;

    /// <summary>Whether new items under this preset are sold loose.</summary>
    public static bool NewItemsLoose(string code) => PriveLio.Domain.Store.StorePresets.IsKnown(code) && PriveLio.Domain.Store.StorePresets.For(code).NewItemsSoldLoose;

    /// <summary>The row selected by default: the general store row, else the first.</summary>
    public static PresetChoice DefaultOf(IReadOnlyList<PresetChoice> choices) =>
        choices.FirstOrDefault(p => p.Code == DefaultCode) ?? choices.FirstOrDefault()!;
}

/// <summary>What was read for a quantity: the match, the quantity, the measure and any problem.</summary>
public sealed record LabelRead(ScanMatchDto Match, decimal Qty, LineMeasureInput Measure, string? Problem);

/// <summary>One row of the new-price-list page: an item, its unit, and the price to type.</summary>
public sealed partial class PriceListItemRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    [ObservableProperty] private UnitDto _unit;
    [ObservableProperty] private string _price;

    public PriceListItemRow(Guid productId, string title, string? variant, IReadOnlyList<UnitDto> units, Guid unitId, decimal? price, decimal? standard)
    {
        ProductId = productId;
        DisplayTitle = Desktop.Controls.BidiText.Safe(variant is null ? title : $"{title} ({variant})");
        Units = units;
        _unit = units.FirstOrDefault(u => u.Id == unitId) ?? units[0];
        _price = price is null ? string.Empty : Parse.Money(price.Value);
        Standard = standard;
    }

    public Guid ProductId { get; }
    /// <summary>The item's name and variant, made safe for drawing mixed-direction text.</summary>
    public string DisplayTitle { get; }
    public IReadOnlyList<UnitDto> Units { get; }
    public decimal? Standard { get; }
}

/// <summary>One row of the rule list: an item group, the word for it, and the percentage to apply.</summary>
public sealed partial class PriceListRuleRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    /// <summary>The percentage as the shop wrote it.</summary>
    [ObservableProperty] private string _percent;

    public PriceListRuleRow(Guid? brandId, string? category, string label, decimal percent)
    {
        BrandId = brandId;
        Category = category;
        Label = label;
        _percent = Parse.Money(percent);
    }

    public Guid? BrandId { get; }
    public string? Category { get; }
    public string Label { get; }
}
