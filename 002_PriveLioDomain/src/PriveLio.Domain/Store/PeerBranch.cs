namespace PriveLio.Domain.Store;

public sealed class PeerBranch
{
    public Guid CloudBranchId { get; set; }
    public string Code { get; set; } = string.Empty;
    public Guid StoreBranchId { get; set; }
}
