/*
 * Marks that a staff member read a notification, identified by key and fingerprint.
 */
namespace PriveLio.Domain.Identity;

public sealed class NotificationRead
{
    public string Fingerprint { get; set; } = string.Empty;
    public string Key { get; set; } = string.Empty;
    public DateTime ReadAtUtc { get; set; }
    public Guid StaffId { get; set; }
}
