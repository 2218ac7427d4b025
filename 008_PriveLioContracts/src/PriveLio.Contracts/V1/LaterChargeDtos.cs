namespace PriveLio.Contracts.V1;

// Charge a receipt now, pay later — the accounts-payable counterpart of
// SaleInvoiceDtos. The charges are the same PurchaseChargeDto both creation
// and posted reads carry, so they are reused rather than re-stated.
//
// Preview never posts and never reads the calling PC's till. Create posts one
// pending entry only — stock and the supplier balance move at approval.

public sealed record LaterChargePreviewDto(
    decimal                         Total,
    string                          Method,
    decimal                         ToStock,
    decimal                         ToCostOfSales,
    IReadOnlyList<LaterChargeLineDto> Lines);

public sealed record LaterChargeDto(
    Guid                             Id,
    string                           Number,
    Guid                             ReceiptId,
    string                           ReceiptNumber,
    DateOnly                         BusinessDate,
    DateTime                         PostedAtUtc,
    decimal                          Total,
    decimal                          OnSupplierBill,
    decimal                          PaidNow,
    string                           Method,
    decimal                          ToStock,
    decimal                          ToCostOfSales,
    string                           Status,
    IReadOnlyList<PurchaseChargeDto> Charges,
    IReadOnlyList<LaterChargeLineDto> Lines,
    string?                          Reference     = null,
    string?                          Notes         = null,
    string?                          StaffName     = null,
    DocumentVoidDto?                 Void          = null,
    [property: System.Text.Json.Serialization.JsonIgnore(
        Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    string?                          JournalNumber = null);
