/*
 * Immutable record of a voided sale: when, by whom, why, cash refunded and an optional FBR
 * receipt.
 */
namespace PriveLio.Contracts.V1;

public sealed record SaleVoidDto(
    DateTime VoidedAtUtc,
    string   VoidedBy,
    string   Reason,
    decimal  CashRefunded,
    FbrReceiptDto? Fbr = null);
