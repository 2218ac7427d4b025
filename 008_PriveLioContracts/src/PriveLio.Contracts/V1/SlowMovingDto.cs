using System.Collections.Immutable;

namespace PriveLio.Contracts.V1;

/// <summary>One row of the Slow-Moving / 90-Day No-Sale list.</summary>
/// <param name="ProductId">Owning product's Global ID.</param>
/// <param name="Sku">Owning product's code.</param>
/// <param name="Title">Owning product's title.</param>
/// <param name="Variant">Variant label, or empty for a single-variant product.</param>
/// <param name="OnHand">Current positive stock balance.</param>
/// <param name="LastSoldUtc">UTC instant of this product's most recent (reversal-adjusted) sale; null when never sold.</param>
/// <param name="CostPrice">Current cost (valuation layer), or null when unavailable.</param>
public sealed record SlowMovingRowDto(
    Guid ProductId,
    string Sku,
    string Title,
    string Variant,
    decimal OnHand,
    DateTime? LastSoldUtc,
    decimal? CostPrice);

/// <summary>The Slow-Moving / 90-Day No-Sale report: in-stock products not sold within the configured
/// threshold window ending at <paramref name="AsOf"/>, least-recently-sold first. A never-sold product
/// counts as slow since the catalog's earliest stock entry or product creation, whichever is later.</summary>
/// <param name="AsOf">Report as-of date (client's local date the API interpreted as "now").</param>
/// <param name="Days">The configured no-sale threshold window ("what counts as slow" admin setting).</param>
/// <param name="Rows">The list, least-recently-sold (never-sold first) first.</param>
/// <param name="TotalValue">Sum of <c>CostPrice × OnHand</c> across rows with a known cost; null treated as 0 for the sum.</param>
/// <param name="NeverSold">Count of rows that have never sold (<c>LastSoldUtc</c> null).</param>
public sealed record SlowMovingDto(
    DateOnly AsOf,
    int Days,
    IReadOnlyList<SlowMovingRowDto> Rows,
    decimal TotalValue,
    int NeverSold);
