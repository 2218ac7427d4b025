/*
 * Describes one stock movement as a flat immutable row with quantity, value, source, product and
 * location.
 */
using System;

namespace PriveLio.Contracts.V1;

/// <summary>
/// All twenty positional values are required, in this order.
/// </summary>
public sealed record StockMovementRowDto(
    Guid Id,
    DateTime OccurredAtUtc,
    DateOnly BusinessDate,
    string Type,
    StockStateDto State,
    decimal QtyBase,
    decimal Value,
    string UnitCode,
    decimal UnitQty,
    string SourceType,
    Guid SourceId,
    string SourceNumber,
    Guid ProductId,
    string Sku,
    string Title,
    string Variant,
    string BaseUnitCode,
    Guid LocationId,
    string LocationName,
    string StaffName
);
