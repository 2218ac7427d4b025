/*
 * Per-tenant settings for one staff role: an optional maximum discount percent, two switches and a
 * version starting at 1.
 */
namespace PriveLio.Domain.Identity;

public sealed class RoleSetting
{
    public Guid TenantId { get; set; }
    public bool OwnerCash { get; set; }
    public StaffRole Role { get; set; }
    public int Version { get; set; } = 1;
    public decimal? MaxDiscountPercent { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public bool WholesaleSwitch { get; set; }
}
