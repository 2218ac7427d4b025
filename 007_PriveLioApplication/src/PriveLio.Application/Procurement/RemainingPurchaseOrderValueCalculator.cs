/*
 * Immutable records hold a purchase order's number, status, outstanding value and lines, each line
 * with its base quantities and outstanding value.
 */
using System;
using System.Collections.Generic;

namespace PriveLio.Application.Trade;

/// <summary>
/// Record equality compares Lines by list reference, not by the lines it contains.
/// </summary>
internal sealed record PurchaseOrderState(
    Guid Id,
    string Number,
    string Status,
    decimal OutstandingValue,
    IReadOnlyList<PurchaseOrderLineState> Lines);

internal sealed record PurchaseOrderLineState(
    Guid Id,
    decimal ReceivedBaseQty,
    decimal CancelledBaseQty,
    decimal OutstandingBaseQty,
    decimal OutstandingValue);
