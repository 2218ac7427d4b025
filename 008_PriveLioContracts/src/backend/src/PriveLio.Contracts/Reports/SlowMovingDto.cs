namespace PriveLio.Contracts.V1;

/// <summary>
/// Stock sitting on the shelf: what it's worth, and how long since it last sold. Idle
/// stock ties up cash and crowds out things that do sell — which for a struggling
/// small retailer is the higher-leverage problem than running out of the fast movers.
/// </summary>
public sealed partial record SlowMovingRowDto(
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

public sealed partial record SlowMovingRowDto
{
    // The order the server's dead-stock report builds a row in (StockReportService.3.cs).
    public SlowMovingRowDto(string title, string? sku, Guid productId, string? brand, decimal onHand, decimal value,
        DateOnly? lastReceivedOn, DateOnly? lastSoldOn, int? daysIdle, string? paymentTermsLabel, IReadOnlyList<SlowMovingInstallmentDto> installments)
        : this(productId, sku ?? "", title, "", brand ?? "", "", onHand, value, lastSoldOn, daysIdle, lastReceivedOn)
        => (PaymentTermsLabel, Installments) = (paymentTermsLabel, installments);

    public int? DaysSinceSold => DaysIdle;
    public string? PaymentTermsLabel { get; init; }
    public IReadOnlyList<SlowMovingInstallmentDto> Installments { get; init; } = [];
}

public sealed record SlowMovingInstallmentDto(DateOnly DueOn, decimal AmountDue);

/// <summary>The Slow-Moving / 90-Day No-Sale report: in-stock products not sold within <paramref name="Days"/> ending at <paramref name="AsOf"/>.</summary>
public sealed record SlowMovingDto(
    DateOnly AsOf,
    int Days,
    IReadOnlyList<SlowMovingRowDto> Rows,
    decimal TotalValue,
    int NeverSold);
