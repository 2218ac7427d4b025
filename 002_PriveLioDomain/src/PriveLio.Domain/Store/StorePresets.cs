/*
 * Defines the three fixed store setup presets and lets callers look one up by code. Each preset
 * pairs starter category names with a subset of working areas and says whether new items are sold
 * loose. Codes are plain string constants compared with ==, which is ordinal and case-sensitive.
 */
namespace PriveLio.Domain.Store;

/// <summary>One ready-made way of setting a store up: its starter categories and working areas.</summary>
public sealed record StorePreset(string Code, string Name, string Summary,
    bool NewItemsSoldLoose, IReadOnlyList<string> Categories, IReadOnlyList<string> Areas);

/// <summary>The presets a store can be set up from.</summary>
public static class StorePresets
{
    /// <summary>
    /// These lowercase codes are the only keys For and IsKnown match, so "Kiryana" or "MINI_MART"
    /// find nothing.
    /// </summary>
    public const string Kiryana = "kiryana";
    public const string GeneralStore = "general_store";
    public const string MiniMart = "mini_mart";

    /// <summary>Every working area there is, which is the mini-mart's selection.</summary>
    public static readonly IReadOnlyList<string> AllAreas =
        ["places", "stock_counts", "purchase_orders", "price_lists", "promotions",
         "branch_transfers", "supplier_returns"];

    /// <summary>
    /// The mini mart reuses AllAreas itself, so adding an area to AllAreas also extends that
    /// preset. The kiryana preset gets only supplier returns.
    /// </summary>
    public static readonly IReadOnlyList<StorePreset> All =
    [
        new(Kiryana, "Kiryana",
            "Loose goods by the kg, bags broken into kg, khata for regular customers, and simple daily cash. "
            + "Fewer screens.",
            NewItemsSoldLoose: true,
            Categories: ["Atta, rice & daal", "Sugar, salt & spices", "Oil & ghee", "Tea & milk",
                "Biscuits & snacks", "Soap & detergent", "Household"],
            Areas: ["supplier_returns"]),
        new(GeneralStore, "General store",
            "Barcodes and packs, household items, supplier purchases, returns and flexible categories.",
            NewItemsSoldLoose: false,
            Categories: ["Grocery", "Beverages", "Snacks & confectionery", "Personal care",
                "Household & cleaning", "Baby care", "Dairy & eggs"],
            Areas: ["purchase_orders", "price_lists", "promotions", "supplier_returns", "stock_counts"]),
        new(MiniMart, "Mini mart",
            "Several counters, shelf and stockroom places, promotions, stock counts and the owner's reports "
            + "across branches.",
            NewItemsSoldLoose: false,
            Categories: ["Fresh & dairy", "Frozen", "Bakery", "Grocery", "Beverages", "Snacks & confectionery",
                "Personal care", "Household & cleaning", "Baby care"],
            Areas: AllAreas),
    ];

    /// <summary>
    /// Unknown, empty or wrongly cased codes fall back to the general store instead of failing. For
    /// example, For("MINI_MART") returns the general store preset.
    /// </summary>
    public static StorePreset For(string code)
        => All.FirstOrDefault(p => p.Code == code) ?? All.Single(p => p.Code == GeneralStore);

    /// <summary>
    /// Use this to tell a real match apart from the general-store fallback that For returns without
    /// any signal.
    /// </summary>
    public static bool IsKnown(string code) => All.Any(p => p.Code == code);
}
