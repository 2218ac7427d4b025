namespace PriveLio.Contracts.V1;

/// <summary>A fixed price for one unit of one product within a price list.</summary>
public sealed record PriceListItemInput(Guid ProductId, Guid UnitId, decimal Price);

/// <summary>
/// A percentage discount within a price list, optionally scoped to a brand
/// and/or a category.
/// </summary>
public sealed record PriceListRuleInput(Guid? BrandId, string Category, decimal DiscountPercent);

/// <summary>Creates or replaces a price list with its items and rules.</summary>
public sealed record SavePriceListRequest(
    string Name,
    DateOnly EffectiveFrom,
    DateOnly? EffectiveTo,
    bool IsActive,
    string Notes,
    IReadOnlyList<PriceListItemInput> Items,
    IReadOnlyList<PriceListRuleInput> Rules,
    int? ExpectedVersion);

/// <summary>
/// A named set of fixed unit prices and/or discount rules, assigned to
/// customers.
/// </summary>
/// <param name="InForce">
/// Whether today falls within this list's effective date range, not counting
/// IsActive. A list can be IsActive but not yet effective.
/// </param>
/// <param name="Customers">How many customers are assigned this list.</param>
/// <param name="Version">
/// Optimistic-concurrency token. Send it back as
/// <see cref="SavePriceListRequest.ExpectedVersion"/> when saving a change.
/// </param>
public sealed record PriceListSummaryDto(
    Guid Id,
    string Name,
    DateOnly EffectiveFrom,
    DateOnly? EffectiveTo,
    bool IsActive,
    bool InForce,
    int Items,
    int Rules,
    int Customers,
    int Version);
