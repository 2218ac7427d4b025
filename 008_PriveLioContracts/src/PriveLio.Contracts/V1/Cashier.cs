/*
 * Immutable records that group a bill request with its lines and with counter and staff details,
 * shaped for System.Text.Json serialization.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// BuyerName and BuyerPhone are left out of the JSON when null, but other null members such as Note
/// and Total are still written; omitted trailing arguments default to null or false.
/// </summary>
public sealed record HoldBillRequest(
    Guid Id,
    Guid CounterId,
    Guid? CustomerId,
    PriceTierDto? PriceTier,
    IReadOnlyList<HeldLineInput> Lines,
    string? Note = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BuyerName = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BuyerPhone = null,
    decimal? Total = null,
    DateTime? HeldAtUtc = null,
    bool HeldOffline = false);

/// <summary>
/// DiscountPercent, UnitPrice and Total may be null, while Qty and Measure are required.
/// </summary>
public sealed record HeldBillLineDto(
    Guid ProductId,
    Guid UnitId,
    string Sku,
    string Title,
    string UnitCode,
    decimal Qty,
    decimal? DiscountPercent,
    LineMeasureInput Measure,
    decimal? UnitPrice,
    decimal? Total);

/// <summary>
/// Every member is required.
/// </summary>
public sealed record HeldBillClaimDto(
    Guid CounterId,
    string CounterCode,
    string CounterName,
    string StaffName,
    DateTime SinceUtc,
    DateTime ExpiresAtUtc);
