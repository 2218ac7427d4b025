using PriveLio.Contracts.Releases;

namespace PriveLio.Application.Licensing;

public sealed class LicensingOptions
{
    /// <summary>Entitlement-signing keys pinned in this build — the ONLY keys the token verifier will use.
    /// Overridable through DI, e.g. to inject a test key.</summary>
    public List<EntitlementKey> PinnedKeys { get; set; } = [];
    public TimeSpan ClockSkew { get; set; } = TimeSpan.FromMinutes(5);
}
