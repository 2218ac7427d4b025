/*
 * Holds one sale payment's tender, amount, reference and status, plus optional account and gateway
 * links that default to null.
 */
using System;

namespace PriveLio.Contracts.V1;

public sealed record SalePaymentDto(
    TenderDto Tender,
    decimal Amount,
    string Reference,
    string Status,
    Guid? MoneyAccountId = null,
    string? MoneyAccount = null,
    Guid? PaymentIntentId = null,
    string? GatewayProvider = null);
