using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using PriveLio.Application.Identity;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using Microsoft.AspNetCore.Http;

namespace PriveLio.StoreHost;

/// <summary>
/// The second listener: the same API, on the same host, reachable from other PCs on this
/// network. Its certificate comes from <see cref="LanCertificateStore"/>, and the setup
/// screen shows the certificate's fingerprint alongside the addresses a till can use.
/// </summary>
internal sealed class LanEndpoint : ILanEndpoint
{
    public const int DefaultPort = 47522;

    public const string FingerprintItem = "PriveLio.LanFingerprint";

    private LanEndpoint(int port, LanCertificateStore? store, string? problem)
    {
        Port = port;
        Store = store;
        Problem = problem;
    }

    public int Port { get; }

    public LanCertificateStore? Store { get; }

    /// <summary>Why <see cref="Store"/> is absent although the operator asked for the listener.</summary>
    public string? Problem { get; }

    public string? Fingerprint => Store?.CurrentFingerprint;

    public LanStatusDto Status => new(Store is not null, Port,
        Store is null ? [] : Addresses(), Store?.CurrentFingerprint);

    public LanCertificatesDto? Certificates => Store?.Describe();

    public LanCertificatesDto RotateNow(DateTime nowUtc)
        => Store?.RotateNow(nowUtc)
           ?? throw new DomainException("terminals.lan_disabled",
               "This store server does not accept tills from other PCs, so it has no " +
               "certificate to change.");

    public void Confirmed(string address, string fingerprint) => Store?.Confirmed(address, fingerprint);

    /// <summary>
    /// Arms the LAN listener from its configuration section. A missing or unreadable certificate
    /// does not stop the store server starting: the listener is then reported as off, with the
    /// reason in <see cref="Problem"/>.
    /// </summary>
    public static LanEndpoint Create(Microsoft.Extensions.Configuration.IConfigurationSection lan, string dataDirectory, ISecretProtector protector)
    {
        var port = lan.GetValue("Port", DefaultPort);
        if (!lan.GetValue("Enabled", false)) return new LanEndpoint(port, null, null);

        try
        {
            return new LanEndpoint(port, LanCertificateStore.Open(dataDirectory, protector, DateTime.UtcNow), null);
        }
        catch (Exception e) when (e is System.Security.Cryptography.CryptographicException
                                      or IOException or UnauthorizedAccessException
                                      or DomainException or System.Text.Json.JsonException or FormatException)
        {
            return new LanEndpoint(port, null,
                "The LAN listener is off: its certificate could not be loaded or created (" + e.Message + ").");
        }
    }

    /// <summary>
    /// Every IPv4 address on the machine a till could reach this host at, from adapters that are
    /// up, leaving out loopback, tunnels and self-assigned addresses.
    /// </summary>
    private static IReadOnlyList<string> Addresses()
        => [.. NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                        && n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(a)
                        // Self-assigned: what an adapter picks when its DHCP lease has lapsed.
                        && !a.ToString().StartsWith("169.254.", StringComparison.Ordinal))
            .Select(a => a.ToString())
            .Distinct()
            .ToList()];

    /// <summary>
    /// <see cref="IPAddress.IsIPv4MappedToIPv6"/>-normalised, so an address admitted on the IPv4
    /// listener and the same one seen on the dual-stack listener can be compared at all.
    /// </summary>
    public static string? Normalize(IPAddress? address)
        => address is null ? null : (address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address).ToString();
}
