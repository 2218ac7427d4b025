/*
 * Carries one gateway settlement line as an immutable positional record, pairing its amounts and
 * fees with an expected value, difference and match result.
 */
namespace PriveLio.Contracts.V1;

public sealed record GatewaySettlementLineDto(
    int LineNo,
    string Kind,
    string Reference,
    decimal Amount,
    decimal Fee,
    decimal FeeTax,
    DateOnly? TransactionDate,
    Guid? PaymentIntentId,
    string? SaleNumber,
    decimal Expected,
    decimal Difference,
    string Match,
    string? MatchReason,
    string? Note);
