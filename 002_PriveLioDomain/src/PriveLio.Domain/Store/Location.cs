namespace PriveLio.Domain.Store;

public sealed class Location
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string Code { get; set; } = string.Empty;
    public LocationKind Kind { get; set; }
    public string Name { get; set; } = string.Empty;
}
