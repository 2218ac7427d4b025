using System.Collections.Immutable;

namespace PriveLio.Contracts.V1;

/// <summary>One product's row of the Title-Wise Purchases report.</summary>
/// <param name="ProductId">Owning product's Global ID.</param>
/// <param name="Sku">Owning product's code.</param>
/// <param name="Title">Owning product's title.</param>
/// <param name="Variant">Variant label, or empty for a single-variant product.</param>
/// <param name="Brand">Brand, or empty.</param>
/// <param name="BaseUnitCode">Human-readable label for <c>PaidQty</c>/<c>FreeQty</c> (e.g. the product's stock unit code).</param>
/// <param name="Bills">Distinct supplier bills (delivery headers) the product received on in the range.</param>
/// <param name="PaidQty">Total paid base units received in the range.</param>
/// <param name="FreeQty">Total free (Schemes: Free qty) base units received in the range.</param>
/// <param name="Net">PaidQty + FreeQty.</param>
/// <param name="CostPerUnit">Weighted-avg cost per base unit = sum(paid qty*unit cost)/sum(paid qty); null when the product has no priced paid movement in the range.</param>
/// <param name="LastSupplier">Business name of the supplier on the product's most recent paid receipt in the range; empty when none.</param>
public sealed record TitlePurchasesRowDto(
    Guid ProductId,
    string Sku,
    string Title,
    string Variant,
    string Brand,
    string BaseUnitCode,
    int Bills,
    decimal PaidQty,
    decimal FreeQty,
    decimal Net,
    decimal? CostPerUnit,
    string LastSupplier);
