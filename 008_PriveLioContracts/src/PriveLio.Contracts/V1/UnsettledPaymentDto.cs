namespace PriveLio.Contracts.V1;

/// <summary>A posted card/bank-transfer payment that a gateway settlement hasn't covered yet — the
/// reconciliation screen's "holes" list. <see cref="RefundToDeduct"/> is what reconciliation would
/// auto-deduct as a settlement-only refund line if the gateway turned out to have already refunded
/// part of it (0 when untouched); <see cref="OnBill"/> flags that it's already on an open gateway bill.</summary>
public sealed record UnsettledPaymentDto(
    Guid PaymentIntentId,
    string Provider,
    string ProviderName,
    bool IsTest,
    TenderDto Tender,
    decimal Amount,
    decimal RefundedAmount,
    decimal RefundToDeduct,
    string? ProviderReference,
    DateTime PaidAtUtc,
    int AgeDays,
    string? SaleNumber,
    string? MoneyAccount,
    bool OnBill);
