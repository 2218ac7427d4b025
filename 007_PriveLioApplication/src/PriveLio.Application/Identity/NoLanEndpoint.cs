using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Identity;

/// <summary>
/// An endpoint entirely outside this store server's control — a cloud one reached through
/// a relay listener, say. Nothing here is LAN certificate material, so every method
/// returns the "nothing to change" answer rather than fabricating one: <see cref="LanStatusDto.Enabled"/>
/// is false, the certificates are null, and the attempted actions say so plainly rather
/// than pretending to have done something.
/// </summary>
public sealed class NoLanEndpoint : ILanEndpoint
{
    public LanStatusDto Status { get; } = new(false, 0, [], null);

    public LanCertificatesDto? Certificates => null;

    public LanCertificatesDto RotateNow(DateTime nowUtc) =>
        throw new DomainException("terminals.lan_disabled",
            "This store server does not accept tills from other PCs, so it has no certificate to change.");

    public void Confirmed(string address, string fingerprint) { }
}
