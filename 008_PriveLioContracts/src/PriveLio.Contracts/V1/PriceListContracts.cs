/*
 * Declares immutable data records for price lists: a list with its priced items, discount-percent
 * rules keyed by optional brand and category, and its customers, plus a request that carries
 * quantity-break prices per unit with optional date bounds.
 */
using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

public sealed record PriceListItemDto(
    Guid ProductId,
    Guid UnitId,
    string Sku,
    string Title,
    string? Variant,
    string UnitCode,
    string UnitName,
    decimal  Price,
    decimal? StandardPrice);

public sealed record PriceListRuleDto(
    Guid?   BrandId,
    string? BrandName,
    string? Category,
    decimal DiscountPercent);

/// <summary>
/// Carries an IsActive flag and a separate InForce flag next to the effective date range; these
/// records compute neither flag.
/// </summary>
public sealed record PriceListDto(
    Guid    Id,
    string  Name,
    DateOnly  EffectiveFrom,
    DateOnly? EffectiveTo,
    bool    IsActive,
    bool    InForce,
    string? Notes,
    int     Version,
    IReadOnlyList<PriceListItemDto>   Items,
    IReadOnlyList<PriceListRuleDto>   Rules,
    IReadOnlyList<string>             Customers);

// --- quantity breaks ---

public sealed record QuantityBreakInput(
    Guid UnitId,
    decimal MinQty,
    decimal Price,
    DateOnly? EffectiveFrom = null,
    DateOnly? EffectiveTo = null);

public sealed record SaveQuantityBreaksRequest(IReadOnlyList<QuantityBreakInput> Breaks);
