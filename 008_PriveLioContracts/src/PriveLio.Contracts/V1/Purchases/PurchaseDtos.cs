/*
 * Defines an immutable positional record for one purchase line, holding product, unit, quantity
 * and cost figures, plus optional expiry, batch and lot data.
 */
using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>
/// The last four parameters have defaults, so callers may leave them out.
/// </summary>
public sealed record PurchaseLineDto(
    Guid Id,
    int LineNo,
    Guid ProductId,
    string Sku,
    string Description,
    string UnitCode,
    decimal Factor,
    decimal Qty,
    decimal FreeQty,
    decimal BaseQty,
    decimal UnitCost,
    decimal Gross,
    decimal Discount,
    decimal Net,
    DateOnly? ExpiryDate = null,
    decimal LandedCost = 0m,
    string? BatchNo = null,
    IReadOnlyList<LotDto>? Lots = null);
