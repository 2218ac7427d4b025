namespace PriveLio.Application.Sync;

/// <summary>
/// One price break for a unit: the minimum quantity, the price, and the optional
/// <see cref="From"/>/<see cref="To"/> dates it applies between.
/// </summary>
internal sealed record BreakPayload(Guid UnitId, decimal MinQty, decimal Price, DateOnly? From, DateOnly? To);

/// <summary>
/// The whole-set price-breaks payload: <see cref="Base"/> is the set the edit started from and
/// <see cref="Set"/> is the set to apply.
/// </summary>
internal sealed record BreaksPayload(
    IReadOnlyList<BreakPayload> Base,
    IReadOnlyList<BreakPayload> Set);

/// <summary>
/// One list's per-unit price, as decoded. <see cref="Base"/> and <see cref="Price"/> are optional.
/// </summary>
internal sealed record ListPricePayload(Guid ListId, Guid UnitId, decimal? Base, decimal? Price);
