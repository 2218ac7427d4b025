/*
 * Declares an immutable contract type carrying one line's identifiers, unit, quantities, cost,
 * correction amounts and optional expiry and batch values.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// As a sealed record, two instances are equal when all sixteen positional fields match.
/// </summary>
public sealed record OpeningCorrectableLineDto(
    Guid LineId,
    Guid ProductId,
    Guid UnitId,
    string Sku,
    string Description,
    string UnitCode,
    decimal Factor,
    decimal BaseQty,
    decimal Value,
    decimal UnitCost,
    decimal Corrected,
    decimal Remaining,
    decimal OnHand,
    DateOnly? ExpiryDate,
    string? BatchNo,
    Guid BaseUnitId);
