using System;

namespace PriveLio.Contracts.V1;

/// <summary>
/// One line of an outbound supplier return (RTS), the inverse of a GRN:
/// the product sent back, its quantity and stock state, the claimed amount
/// and cost, and optionally the receipt it originally arrived on.
/// </summary>
public sealed record SupplierReturnLineDto(
    Guid ProductId,
    string Sku,
    string Description,
    string UnitCode,
    decimal Qty,
    decimal BaseQty,
    StockStateDto State,
    decimal UnitPrice,
    decimal ClaimAmount,
    decimal Cost,
    DateOnly? LastReceivedOn,
    Guid? FromReceiptId = null,
    string? FromReceiptNumber = null);

/// <summary>
/// Supplier credit note: the document by which the supplier reimburses us,
/// carrying the supplier's own reference, the credited amount and the
/// amount written off.
/// </summary>
public sealed record SupplierCreditNoteDto(
    Guid Id,
    string Number,
    string SupplierReference,
    decimal Amount,
    decimal WrittenOff,
    string Notes,
    DateOnly BusinessDate,
    DateTime PostedAtUtc);
