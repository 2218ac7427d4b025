using PriveLio.Contracts.V1;

namespace PriveLio.Application.Identity;

/// <summary>
/// The app's window onto the store server's LAN endpoint.
/// </summary>
public interface ILanEndpoint
{
    LanStatusDto Status { get; }

    LanCertificatesDto Certificates { get; }

    LanCertificatesDto RotateNow(DateTime nowUtc);

    /// <summary>Record that the operator confirmed this server address and fingerprint.</summary>
    void Confirmed(string address, string fingerprint);
}
