/*
 * Immutable records for gateway reconciliation data: per-provider settlement and fee totals, and
 * single gateway notices with their received and fetched times.
 */
using System;

namespace PriveLio.Contracts.V1;

public sealed record GatewayProviderTotalsDto(
  string Provider,
  string ProviderName,
  bool IsTest,
  int UnsettledCount,
  decimal UnsettledAmount,
  decimal RefundsPending,
  decimal ToArrive,
  DateOnly? OldestPaidOn,
  int? OldestDays,
  int Settlements,
  decimal SettledNet,
  decimal Fees,
  int WithDifferences
);

/// <summary>
/// Only Id, Sequence, Provider, ProviderName, Type, ReceivedAtUtc and FetchedAtUtc are declared
/// non-nullable.
/// </summary>
public sealed record GatewayNoticeDto(
  Guid Id,
  long Sequence,
  string Provider,
  string ProviderName,
  string Type,
  string? MerchantReference,
  string? TransactionReference,
  decimal? Amount,
  string? RefundReference,
  string? Status,
  string? Detail,
  Guid? PaymentIntentId,
  DateTime? OccurredAtUtc,
  DateTime ReceivedAtUtc,
  DateTime FetchedAtUtc
);
