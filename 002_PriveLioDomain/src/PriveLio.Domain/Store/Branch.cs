/*
 * Holds a branch's identity and contact details within a tenant as a plain mutable record. Code
 * and Slug default to empty strings.
 */
namespace PriveLio.Domain.Store;

public sealed class Branch
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string? Address { get; set; }
    public string? City { get; set; }
    public string Code { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Phone { get; set; }
    public string Slug { get; set; } = string.Empty;
}
