namespace PriveLio.Contracts.V1;

using System.Text.Json.Serialization;

/// <summary>READ: a saved per-batch breakdown of a counted line (one row per entered batch).</summary>
public sealed record StockCountLotDto(
    DateOnly? ExpiryDate, string BatchNo, decimal BookNow,
    decimal? Counted = null, decimal? BookAtCount = null, decimal? Variance = null,
    /// <summary>to_zero: uncounted lots of a mixed line become 0 (default); left_alone: stay unchanged.</summary>
    string? Flag = null)
{
    public const string ToZero = "to_zero";
    public const string LeftAlone = "left_alone";
}
