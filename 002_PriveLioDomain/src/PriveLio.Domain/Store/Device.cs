namespace PriveLio.Domain.Store;

public sealed class Device
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string? AppVersion { get; set; }
    public DateTime? CertificateConfirmedAtUtc { get; set; }
    public string? CertificateFingerprint { get; set; }
    public DateTime EnrolledAtUtc { get; set; }
    public DeviceKind Kind { get; set; }
    public string? LastSeenAddress { get; set; }
    public DateTime? LastSeenAtUtc { get; set; }
    public string Name { get; set; } = string.Empty;
    public string PcUse { get; set; } = string.Empty;
    public bool PinSignIn { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public string SignInRoles { get; set; } = string.Empty;
    public DeviceStatus Status { get; set; } = DeviceStatus.Active;
    public string? TokenHash { get; set; }
}
