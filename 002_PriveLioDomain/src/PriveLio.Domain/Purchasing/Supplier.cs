/*
 * Holds a supplier's master data as a mutable record, with optional contact and term fields.
 */
namespace PriveLio.Domain.Purchasing;

public sealed class Supplier
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string? Address { get; set; }
    public string? ContactPerson { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public int? CreditDays { get; set; }
    public string? Email { get; set; }
    /// <summary>
    /// A new supplier starts active, and its Version starts at 1.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public string Name { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public string? Ntn { get; set; }
    public string? Phone { get; set; }
    /// <summary>
    /// CreditDays and ReturnWindowDays are nullable, so null means no value set, which is not the
    /// same as zero.
    /// </summary>
    public int? ReturnWindowDays { get; set; }
    public int Version { get; set; } = 1;
}
