/*
 * Turns a line's price-source code into a short label for display, with one fallback label for
 * every code it does not know.
 */
using PriveLio.Contracts.V1;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>The words for where a line's price came from.</summary>
public static class PriceSources
{
    /// <summary>
    /// Matching is exact and case-sensitive, so null, an empty string or an unlisted code all fall
    /// through to "List price".
    /// </summary>
    public static string Text(string? source) => source switch
    {
        "customer_contract" => "Contract price",
        "tier_price" => "Wholesale price",
        "derived_from_base_unit" => "From the unit price",
        "manual_override" => "Changed at the till",
        "price_list" => "Price list",
        "quantity_break" => "Quantity price",
        "promotion" => "Promotion",
        "order" => "Price agreed on the order",
        _ => "List price",
    };
}
