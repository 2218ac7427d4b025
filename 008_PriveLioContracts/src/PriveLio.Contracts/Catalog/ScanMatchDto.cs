/*
 * Immutable record holding one matched product unit: its IDs, display text, factor and on-hand
 * base quantity.
 */
using System;

namespace PriveLio.Contracts.V1;

public sealed record ScanMatchDto(
    Guid ProductId,
    Guid UnitId,
    string Sku,
    string Title,
    string Variant,
    string UnitCode,
    string UnitName,
    decimal Factor,
    decimal OnHandBase);
