/*
 * A tenant-scoped brand name keyed by a Guid.
 */
namespace PriveLio.Domain.Catalog;

public sealed class Brand
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Name { get; set; } = string.Empty;
}
