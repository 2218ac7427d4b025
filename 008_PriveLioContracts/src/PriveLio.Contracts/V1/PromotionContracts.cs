/*
 * Declares immutable positional records that carry quantity-break price rows and the request
 * bodies for saving or ending a promotion.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// InForce is a stored flag; this record does not derive it from EffectiveFrom or EffectiveTo.
/// </summary>
public sealed record QuantityBreakDto(
    Guid Id, Guid ProductId, Guid UnitId, string Sku, string Title, string Variant,
    string UnitCode, string UnitName,
    decimal MinQty, decimal Price, decimal? StandardPrice,
    DateOnly EffectiveFrom, DateOnly? EffectiveTo, bool InForce);

/// <summary>
/// The record enforces no link between Scope and BrandId, Category or ProductIds, and does not
/// check that StartsOn precedes EndsOn.
/// </summary>
public sealed record SavePromotionRequest(
    string Name,
    string Scope,
    Guid? BrandId,
    string? Category,
    IReadOnlyList<Guid> ProductIds,
    decimal DiscountPercent,
    DateOnly StartsOn,
    DateOnly EndsOn,
    bool AllowBelowCost,
    int? ExpectedVersion);

public sealed record EndPromotionRequest(string Reason);
