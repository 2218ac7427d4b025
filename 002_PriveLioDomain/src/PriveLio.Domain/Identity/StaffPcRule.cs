/*
 * Ties one staff member to one device under a rule held as text.
 */
namespace PriveLio.Domain.Identity;

public sealed class StaffPcRule
{
    public Guid TenantId { get; set; }
    public Guid DeviceId { get; set; }
    public string Rule { get; set; } = string.Empty;
    public Guid StaffId { get; set; }
}
