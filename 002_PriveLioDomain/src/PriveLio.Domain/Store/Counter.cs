using PriveLio.Domain.Catalog;

namespace PriveLio.Domain.Store;

public sealed class Counter
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string Code { get; set; } = string.Empty;
    public bool IsActive { get; set; } = true;
    public PriceTier StartingTier { get; set; } = PriceTier.Retail;
    public string Name { get; set; } = string.Empty;
}
