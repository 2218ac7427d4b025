namespace PriveLio.Application.Sync;

/// <summary>
/// The decoded form of a product edit. <see cref="ProductId"/> and <see cref="BaseVersion"/> identify
/// the product and the version the edit was based on; the rest are the product's fields and its units.
/// </summary>
internal sealed record ProductEditPayload(
    Guid ProductId,
    int BaseVersion,
    string Subject,
    string Title,
    string? UrduName,
    string? Brand,
    string? Variant,
    string? Category,
    string Status,
    decimal? TaxRate,
    string? PctCode,
    decimal? ReorderLevel,
    IReadOnlyList<UnitEditPayload> Units);
