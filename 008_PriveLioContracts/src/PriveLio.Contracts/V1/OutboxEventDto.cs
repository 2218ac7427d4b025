/*
 * Data shape for one outbox event: identity, sequence, delivery status, attempts and timestamps.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// Positional record, so equality compares every field by value.
/// </summary>
public sealed record OutboxEventDto(
    Guid Id,
    long Sequence,
    string EventType,
    string AggregateType,
    Guid AggregateId,
    string Status,
    int Attempts,
    string LastError,
    DateTime OccurredAtUtc,
    DateTime? AcknowledgedAtUtc);
