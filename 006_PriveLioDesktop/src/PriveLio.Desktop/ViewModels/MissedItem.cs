using System.Linq;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>Which product a missed sale is about. Both factories exist because
/// the same screen serves the cashier mid-sale and the owner after the fact,
/// and their direction triggers (Arabic/Urdu included) do not belong on that
/// shared screen.</summary>
/// <param name="OnHandText">What the shop floor had at that moment, or
/// <c>null</c> for a service, which has no floor to have been out of.</param>
public sealed record MissedItem(Guid ProductId, string Name, string? Sku, string? OnHandText)
{
    public static MissedItem Of(ProductSummaryDto p) => new(
        p.Id,
        BidiText.Safe(p.Variant is null ? p.Title : $"{p.Title} ({p.Variant})"),
        p.Sku,
        p.Kind == ProductKindDto.NonStock ? null : $"{Fmt.Qty(p.OnHandBase)} {p.BaseUnitCode} on the shop floor");

    /// <remarks><c>OnHand</c> is null for a service and read straight off the
    /// product tile, where that means not tracked; here it is the same truth
    /// without asking the product grid.</remarks>
    public static MissedItem Of(CartLineViewModel line) => new(
        line.ProductId,
        line.DisplayTitle,
        line.Sku,
        // Zero is not "none left", and saying it is would be worse than
        // saying nothing.
        line.Available > 0 ? $"{Fmt.Qty(line.Available)} {line.Units.FirstOrDefault(u => u.IsBase)?.Code} on the shop floor" : null);
}
