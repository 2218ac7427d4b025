using System;

namespace PriveLio.Contracts.V1;

/// <summary>
/// A gateway notice to simulate (D/S-034) against one of our payment attempts. <see cref="Amount"/> is optional.
/// </summary>
public sealed record SimulateGatewayNoticeRequest(Guid PaymentIntentId, string Type, decimal? Amount = null);
