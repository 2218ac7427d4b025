/*
 * Records an approval one staff member gave at another's request for an action on a document, with
 * the permissions as one string, an expiry time and a nullable used time.
 */
namespace PriveLio.Domain.Identity;

public sealed class ManagerApproval
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Action { get; set; } = string.Empty;
    public string ApprovedByName { get; set; } = string.Empty;
    public Guid ApprovedByStaffId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid DocumentId { get; set; }
    public string DocumentType { get; set; } = string.Empty;
    /// <summary>
    /// Kept apart from UsedAtUtc, so an approval can be expired, used, or both.
    /// </summary>
    public DateTime ExpiresAtUtc { get; set; }
    public string Permissions { get; set; } = string.Empty;
    public string RequestedByName { get; set; } = string.Empty;
    public Guid RequestedByStaffId { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Summary { get; set; } = string.Empty;
    public DateTime? UsedAtUtc { get; set; }
}
