/*
 * An outbox event record: its payload JSON and hash, aggregate identity and version, device,
 * branch and correlation ids, a long sequence number, and delivery bookkeeping of attempts, last
 * error, acknowledgement and recovery times.
 */
namespace PriveLio.Domain.Operations;

public sealed class OutboxEvent
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public DateTime? AcknowledgedAtUtc { get; set; }
    public Guid AggregateId { get; set; }
    public string AggregateType { get; set; } = string.Empty;
    public int AggregateVersion { get; set; }
    public int AuthorityEpoch { get; set; }
    public Guid BranchId { get; set; }
    public Guid CorrelationId { get; set; }
    public Guid DeviceId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public DateTime OccurredAtUtc { get; set; }
    public string PayloadHash { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public DateTime? RecoveredAtUtc { get; set; }
    public int SchemaVersion { get; set; }
    public long Sequence { get; set; }
    public int Attempts { get; set; }
    public string? LastError { get; set; }
    /// <summary>
    /// New events start Pending.
    /// </summary>
    public OutboxStatus Status { get; set; } = OutboxStatus.Pending;
}
