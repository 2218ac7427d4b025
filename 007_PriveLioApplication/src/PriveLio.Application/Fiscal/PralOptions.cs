using System.Net.Http;

namespace PriveLio.Application.Fiscal;

/// <summary>
/// Transport settings for talking to FBR.
/// </summary>
public sealed class PralOptions
{
    /// <summary>Whether the sandbox gateway's certificate check is skipped.</summary>
    public bool SandboxSkipCertificateCheck { get; set; }

    /// <summary>Must be short: an unreachable host has to fail fast, not
    /// strand a cashier on a spinner in front of a customer.</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>For the user-facing "send now" attempt.</summary>
    public TimeSpan CounterTimeout { get; set; } = TimeSpan.FromSeconds(6);

    /// <summary>For the background queue, where a sale no longer waits.</summary>
    public TimeSpan BackgroundTimeout { get; set; } = TimeSpan.FromSeconds(20);

    /// <summary>How long a proven-unreachable circuit stays tripped before one
    /// probe is allowed (see <see cref="FiscalCircuit"/>).</summary>
    public TimeSpan BreakerOpenFor { get; set; } = TimeSpan.FromMinutes(2);
}
