/*
 * Immutable records that carry a payment-gateway settlement: a request with header data, its
 * lines, and optional manual matches that each tie a line number to a payment intent with a
 * reason.
 */
namespace PriveLio.Contracts.V1;

public sealed record GatewaySettlementLineInput(
    string Kind,
    string Reference,
    decimal Amount,
    decimal? Fee = null,
    decimal? FeeTax = null,
    DateOnly? TransactionDate = null);

public sealed record GatewayManualMatchInput(
    int LineNo,
    Guid PaymentIntentId,
    string Reason);

/// <summary>
/// Members after Lines default to null, so callers may leave out the fee, tax, net, matches and
/// descriptive text.
/// </summary>
public sealed record GatewaySettlementRequest(
    Guid CommandId,
    string Provider,
    DateOnly SettlementDate,
    string Reference,
    Guid? MoneyAccountId,
    IReadOnlyList<GatewaySettlementLineInput> Lines,
    decimal? Fee = null,
    decimal? FeeTax = null,
    decimal? Net = null,
    IReadOnlyList<GatewayManualMatchInput>? Matches = null,
    string? FeeCategory = null,
    string? DifferenceReason = null,
    string? Notes = null,
    string? Source = null,
    string? FileName = null);
