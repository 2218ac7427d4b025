/*
 * One audit log entry: which staff member, if any, did what to which entity and when, with
 * optional old and new values as JSON and an optional reason.
 */
namespace PriveLio.Domain.Operations;

public sealed class AuditEntry
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Action { get; set; } = string.Empty;
    public DateTime AtUtc { get; set; }
    public Guid EntityId { get; set; }
    public string EntityType { get; set; } = string.Empty;
    public string? NewValuesJson { get; set; }
    public string? OldValuesJson { get; set; }
    public string? Reason { get; set; }
    public Guid? StaffId { get; set; }
}
