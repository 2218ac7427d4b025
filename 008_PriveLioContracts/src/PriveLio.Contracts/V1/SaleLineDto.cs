/*
 * Carries one sale line as an immutable value: product and unit identity, quantity with its
 * base-unit equivalent and factor, price, discount, tax, totals, and the base quantity already
 * returned versus still returnable.
 */
using System;

namespace PriveLio.Contracts.V1;

/// <summary>
/// The trailing parameters are optional and default to null when callers omit them.
/// </summary>
public sealed record SaleLineDto(
    Guid Id,
    int LineNo,
    Guid ProductId,
    Guid UnitId,
    string Sku,
    string Description,
    string UnitCode,
    string UnitName,
    decimal Factor,
    decimal Qty,
    decimal BaseQty,
    decimal UnitPrice,
    string PriceSource,
    decimal Gross,
    decimal Discount,
    decimal Net,
    decimal TaxRate,
    decimal Tax,
    decimal Total,
    decimal ReturnedBaseQty,
    decimal ReturnableBaseQty,
    string? PriceNote = null,
    string? DiscountReason = null,
    // Optional Urdu name. Null (and omitted from JSON entirely via
    // WhenWritingNull) when not present.
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string? UrduName = null);
