using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Payments;

/// <summary>
/// The one seam the payment engine talks to a provider through.
/// </summary>
public interface IPaymentGateway
{
    /// <summary>Which provider this is.</summary>
    string Code { get; }

    /// <summary>How long an intent the gateway accepted stays open.</summary>
    TimeSpan Lifetime { get; }

    /// <summary>
    /// Begin the payment.
    ///
    /// May return a refusal from the provider in <see cref="GatewayStarted.Answered"/>.
    /// </summary>
    Task<GatewayStarted> StartAsync(GatewayCall call, CancellationToken ct);

    /// <summary>
    /// Ask where a payment stands.
    /// </summary>
    Task<GatewayState> StatusAsync(GatewayCall call, CancellationToken ct);

    /// <summary>Ask the provider to revoke.</summary>
    Task<GatewayState> CancelAsync(GatewayCall call, CancellationToken ct);

    /// <summary>
    /// Prove these credentials work.
    /// </summary>
    Task<string> TestAsync(GatewayConfig config, CancellationToken ct);

    /// <summary>The first thing that makes this provider unusable right now - config
    /// says the station is incomplete, this deployment has the method off - or null.</summary>
    string? Problem(GatewaySetup setup) => null;
}
