namespace PriveLio.Contracts.V1;

/// <summary>
/// Brand deal-review totals row: units &amp; value in / sold / returned / on-hand
/// plus sales, COGS and gross profit for the period. (Suppliers
/// supply each brand on a claim/return deal — what's received, what sells, and
/// what's returned back to the supplier.)
/// </summary>
public sealed record BrandPerformanceRowDto(
    string Brand,
    IReadOnlyList<UnitQtyDto> Received,
    decimal PurchasedValue,
    IReadOnlyList<UnitQtyDto> Sold,
    decimal NetSales,
    decimal CostOfSales,
    decimal GrossProfit,
    decimal? SellThroughPercent,
    IReadOnlyList<UnitQtyDto> Returned,
    decimal ReturnedClaim,
    IReadOnlyList<UnitQtyDto> OnHand);

/// <summary>Brand performance grid for a period.</summary>
public sealed record BrandPerformanceDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<BrandPerformanceRowDto> Rows);
