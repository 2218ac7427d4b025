using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>Delivery outcome of a notice sent through the gateway.</summary>
public sealed record GatewayNoticeSentDto(bool Ok, int Status, string Message);
/// <summary>Gateway relay settings to upsert.</summary>
public sealed record GatewayRelayInput(bool On, string Url, string Secret, bool ClearSecret = false);
/// <summary>One gateway event for the client.</summary>
public sealed record GatewayEventDto(
    Guid EventId,
    long Sequence,
    string Provider,
    string ProviderEventId,
    string Type,
    string? MerchantReference,
    string? ProviderIntentId,
    string? TransactionReference,
    decimal? Amount,
    string? Currency,
    string? RefundReference,
    string? FailureCode,
    DateTime? OccurredAtUtc,
    DateTime ReceivedAtUtc);

/// <summary>Pending events plus the last sequence number.</summary>
public sealed record GatewayEventsResponse(
    IReadOnlyList<GatewayEventDto> Events,
    long LastSequence);

/// <summary>Reconcile outcome for one gateway event.</summary>
public sealed record GatewayEventResultDto(
    Guid EventId,
    string Status,
    string? Detail);

/// <summary>Batched event results for the gateway.</summary>
public sealed record GatewayEventResultsRequest(IReadOnlyList<GatewayEventResultDto> Results);
