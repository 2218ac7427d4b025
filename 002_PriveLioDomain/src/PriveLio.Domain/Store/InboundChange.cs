namespace PriveLio.Domain.Store;

public sealed class InboundChange
{
    public Guid Id { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string? Detail { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string LocalSnapshotJson { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public DateTime ReceivedAtUtc { get; set; }
    public DateTime? ReportedAtUtc { get; set; }
    public string RequestedBy { get; set; } = string.Empty;
    public long Sequence { get; set; }
    public DateTime? SettledAtUtc { get; set; }
    public InboundChangeStatus Status { get; set; }
    public string? Subject { get; set; }
    public bool HandledByUser { get; set; }
    public Guid? SettledBy { get; set; }
    public string Summary { get; set; } = string.Empty;
}
