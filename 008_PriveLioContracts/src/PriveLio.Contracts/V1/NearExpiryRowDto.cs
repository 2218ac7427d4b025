/*
 * Immutable near-expiry product row with expiry date, days left and estimated quantity; BatchNo
 * and Places default to null when omitted.
 */
namespace PriveLio.Contracts.V1;
public sealed record NearExpiryRowDto(
    Guid ProductId, string Sku, string Title, string Variant, string BaseUnitCode,
    DateOnly ExpiryDate, int DaysLeft, decimal EstimatedQty, string ReceiptNumber,
    string? BatchNo = null, string? Places = null);
