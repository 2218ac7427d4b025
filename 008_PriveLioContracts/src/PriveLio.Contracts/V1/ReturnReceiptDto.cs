namespace PriveLio.Contracts.V1;

/// <summary>
/// A receipt candidate offered for supplier-return selection.
/// <c>BaseQty</c> is the original received base qty, <c>ReturnedBaseQty</c>
/// the qty already returned.
/// </summary>
public sealed record ReturnReceiptDto(
    Guid ReceiptId,
    string? Number,
    DateOnly BusinessDate,
    string? SupplierInvoiceNo,
    decimal UnitPrice,
    decimal BaseQty,
    decimal ReturnedBaseQty,
    bool InsideWindow,
    IReadOnlyList<LotDto>? Lots = null);
