/*
 * A login session for a staff member on a named device, stored with a token hash, expiry,
 * last-seen time and an optional revocation time.
 */
namespace PriveLio.Domain.Identity;

public sealed class StaffSession
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid? DeviceId { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public DateTime? RevokedAtUtc { get; set; }
    public Guid StaffId { get; set; }
    public string TokenHash { get; set; } = string.Empty;
}
