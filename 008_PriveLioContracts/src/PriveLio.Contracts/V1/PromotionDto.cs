using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>A promotion on the wire: what it covers, its discount, the days
/// it runs, whether it may go below cost, and its status.</summary>
public sealed record PromotionDto(
    Guid Id,
    string Name,
    string Scope,
    Guid? BrandId,
    string BrandName,
    string? Category,
    IReadOnlyList<Guid> ProductIds,
    IReadOnlyList<string> ProductTitles,
    decimal DiscountPercent,
    DateOnly StartsOn,
    DateOnly EndsOn,
    bool AllowBelowCost,
    string Status,
    string EndReason,
    int Version);
