/*
 * Immutable records carrying two report results: a stock valuation snapshot and an aging summary
 * that splits open amounts per party into day buckets.
 */
namespace PriveLio.Contracts.V1;

public sealed record StockValuationDto(
    DateTime AtUtc,
    IReadOnlyList<StockGroupDto> ByCategory,
    decimal SellableValue,
    decimal DamagedValue,
    decimal TotalValue,
    IReadOnlyList<StockItemValueDto> Largest);

public sealed record AgingRowDto(
    Guid PartyId, string Name,
    decimal Current, decimal Days31To60, decimal Days61To90, decimal Over90, decimal Total,
    DateOnly? OldestOpen);

/// <summary>
/// Besides the per-party rows, carries report-wide bucket amounts and a total as separate fields.
/// </summary>
public sealed record AgingDto(
    string PartyType,
    DateOnly AsOf,
    IReadOnlyList<AgingRowDto> Rows,
    decimal Current, decimal Days31To60, decimal Days61To90, decimal Over90, decimal Total);
