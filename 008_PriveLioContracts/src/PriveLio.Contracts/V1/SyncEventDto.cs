/*
 * Immutable record for one event: identifiers, a sequence number, type and version fields, and a
 * JSON payload with its hash.
 */
namespace PriveLio.Contracts.V1;

public sealed record SyncEventDto(
    Guid EventId,
    Guid TenantId,
    Guid BranchId,
    Guid DeviceId,
    long Sequence,
    string EventType,
    int SchemaVersion,
    string AggregateType,
    Guid AggregateId,
    int AggregateVersion,
    int AuthorityEpoch,
    Guid CorrelationId,
    string PayloadJson,
    string PayloadHash,
    DateTime OccurredAtUtc);
