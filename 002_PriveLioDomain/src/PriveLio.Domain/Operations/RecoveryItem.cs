/*
 * Lists one event by id, type and sequence with a reason, a summary and an optional number and
 * business date; HandledBy and HandledAtUtc are nullable.
 */
namespace PriveLio.Domain.Operations;

public sealed class RecoveryItem
{
    public Guid Id { get; set; }
    public DateOnly? BusinessDate { get; set; }
    public Guid EventId { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string? HandledBy { get; set; }
    public DateTime ListedAtUtc { get; set; }
    public string? Number { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    public string Reason { get; set; } = string.Empty;
    public long Sequence { get; set; }
    public DateTime? HandledAtUtc { get; set; }
    public string Summary { get; set; } = string.Empty;
}
