/*
 * Carries one gateway settlement preview as immutable data: amounts, lines, unsettled payments,
 * problems and posting flags.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// Record equality compares every member, but the three lists compare by reference, not by
/// contents.
/// </summary>
public sealed record GatewaySettlementPreviewDto(
    string Provider,
    string ProviderName,
    bool IsTest,
    DateOnly SettlementDate,
    string Reference,
    Guid? MoneyAccountId,
    string MoneyAccount,
    decimal Gross,
    decimal Fee,
    decimal FeeTax,
    decimal Net,
    decimal Clearing,
    decimal Difference,
    string FeeCategory,
    string FeeCategoryName,
    IReadOnlyList<GatewaySettlementLineDto> Lines,
    IReadOnlyList<UnsettledPaymentDto> Unsettled,
    IReadOnlyList<string> Problems,
    bool NeedsReason,
    bool CanPost);
