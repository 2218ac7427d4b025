using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>
/// The finance gateway's reconciliation view (D/S-034) — what it expects to receive from us versus what the payment providers
/// actually paid out.
/// </summary>
public sealed record GatewayReconciliationDto(
    DateOnly AsOf,
    IReadOnlyList<GatewayProviderTotalsDto> Providers,
    IReadOnlyList<UnsettledPaymentDto> Unsettled,
    IReadOnlyList<GatewaySettlementDto> Settlements,
    IReadOnlyList<GatewayNoticeDto> Notices,
    decimal ClearingBalance,
    int PaidWithNoBill,
    int SettlementsWithDifferences,
    int UnmatchedNotices);
