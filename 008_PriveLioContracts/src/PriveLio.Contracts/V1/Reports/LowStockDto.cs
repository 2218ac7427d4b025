using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// What the owner has run out of — either genuinely below its reorder level, or
/// sold out if nobody set one.
/// </summary>
public sealed record LowStockRowDto(
    Guid ProductId,
    string Sku,
    string Title,
    string Variant,
    string Brand,
    string BaseUnitCode,
    decimal OnHand,
    decimal? ReorderLevel,
    decimal SoldLast30Days,
    decimal Suggested,
    string LastSupplier,
    decimal? LastCost,
    DateOnly? LastReceivedOn,
    // Nullable and never written when absent, so a row without it serializes
    // the same as one from before this field existed.
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    decimal? ReorderQuantity = null);

public sealed record LowStockDto(
    DateOnly AsOf,
    IReadOnlyList<LowStockRowDto> Rows,
    int BelowLevel,
    int SoldOut,
    decimal SuggestedValue);
