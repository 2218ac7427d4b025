/*
 * Immutable sync payload for creating a product: id, subject, kind and title are non-nullable,
 * while every other field, units included, is nullable.
 */
namespace PriveLio.Application.Sync;

internal sealed record ProductCreatePayload(
    Guid ProductId,
    string Subject,
    string Kind,
    string Title,
    string? UrduName,
    string? Brand,
    string? Variant,
    string? Category,
    bool? SoldLoose,
    decimal? TaxRate,
    string? PctCode,
    decimal? ReorderLevel,
    IReadOnlyList<NewUnitPayload>? Units);
