/*
 * Immutable sync payload for editing a unit, in which every field, the unit id included, is
 * nullable.
 */
namespace PriveLio.Application.Sync;

internal sealed record UnitEditPayload(
    Guid? UnitId, string? Code, string? Name, decimal? Factor,
    bool? IsSellable, bool? IsPurchasable, decimal? Retail, decimal? Wholesale,
    IReadOnlyList<string>? AddBarcodes);
