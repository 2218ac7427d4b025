/*
 * Immutable request record to reverse a gateway settlement, carrying a command id and reason.
 */
using System;

namespace PriveLio.Contracts.V1;

public sealed record ReverseGatewaySettlementRequest(
  Guid CommandId,
  string Reason
);
