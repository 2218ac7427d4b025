namespace PriveLio.Domain.Store;

public sealed class Tenant
{
    public Guid Id { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string? Email { get; set; }
    public string? LegalName { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Ntn { get; set; }
}
