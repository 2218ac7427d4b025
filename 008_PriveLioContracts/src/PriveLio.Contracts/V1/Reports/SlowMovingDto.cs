namespace PriveLio.Contracts.V1;

/// <summary>
/// Stock sitting on the shelf: what it's worth, and how long since it last sold. Idle
/// stock ties up cash and crowds out things that do sell — which for a struggling
/// small retailer is the higher-leverage problem than running out of the fast movers.
/// </summary>
public sealed record SlowMovingRowDto(
    Guid ProductId,
    string Sku,
    string Title,
    string Variant,
    string Brand,
    string BaseUnitCode,
    decimal OnHand,
    decimal Value,
    DateOnly? LastSoldOn,
    int? DaysIdle,
    DateOnly? LastReceivedOn);

/// <summary>The Slow-Moving / 90-Day No-Sale report: in-stock products not sold within <paramref name="Days"/> ending at <paramref name="AsOf"/>.</summary>
public sealed record SlowMovingDto(
    DateOnly AsOf,
    int Days,
    IReadOnlyList<SlowMovingRowDto> Rows,
    decimal TotalValue,
    int NeverSold);
