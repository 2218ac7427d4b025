namespace PriveLio.Domain.Store;

public sealed class PeerBranch
{
    public Guid CloudBranchId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
    public Guid StoreBranchId { get; set; }
}
