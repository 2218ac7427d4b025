/*
 * Immutable positional records carry a purchase order and its lines as plain data, with the order
 * holding its lines in a read-only list.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// The record stores each quantity and amount as given; nothing here computes or checks one against
/// another.
/// </summary>
public sealed record PurchaseOrderLineDto(
    Guid Id,
    int LineNo,
    Guid ProductId,
    Guid UnitId,
    string Sku,
    string Description,
    string UnitCode,
    decimal Factor,
    decimal Qty,
    decimal UnitCost,
    decimal Ordered,
    decimal Received,
    decimal Cancelled,
    decimal Outstanding,
    decimal OrderedValue,
    decimal ExpectedForReceived,
    decimal Billed,
    decimal Difference,
    string Match);

/// <summary>
/// Receipts and Lines are list interfaces, so the record's generated equality compares those lists
/// by reference, not item by item.
/// </summary>
public sealed record PurchaseOrderDto(
    Guid Id,
    string Number,
    Guid SupplierId,
    string SupplierName,
    string Status,
    DateOnly OrderDate,
    DateOnly? ExpectedDate,
    string Notes,
    string CloseReason,
    decimal OrderedValue,
    decimal BilledValue,
    decimal OutstandingValue,
    IReadOnlyList<string> Receipts,
    int Version,
    IReadOnlyList<PurchaseOrderLineDto> Lines);
