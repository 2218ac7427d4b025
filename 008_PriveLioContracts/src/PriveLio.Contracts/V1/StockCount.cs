namespace PriveLio.Contracts.V1;

using System.Text.Json.Serialization;

/// <summary>Counted items of a draft session (one row per counted product). Counted, BookAtCount,
/// Variance and CountedAtUtc are null until the line is captured.</summary>
public sealed record StockCountLineDto(
    Guid ProductId, string Sku, string Description, string BaseUnitCode,
    decimal BookNow, decimal? Counted, decimal? BookAtCount, decimal? Variance,
    decimal Value, DateTime? CountedAtUtc,
    IReadOnlyList<StockCountLotDto>? Lots = null, bool TracksExpiry = false,
    DateTime? EnteredAtUtc = null);
