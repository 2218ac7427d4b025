/*
 * Immutable record bundling a label job's layout, labels and numeric settings for JSON.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Serialization leaves ShopName out entirely when it is null.
/// </summary>
public sealed record LabelJobDto(
    LabelLayoutDto Layout,
    IReadOnlyList<LabelDto> Labels,
    int SkipPositions,
    decimal OffsetXMm,
    decimal OffsetYMm,
    decimal GapMm,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? ShopName = null);
