namespace PriveLio.Contracts.V1;

public sealed record SyncRejection(
    Guid EventId,
    string Code,
    string Message);

public sealed record SyncPushResponse(
    IReadOnlyList<Guid> Accepted,           // newly ingested + applied
    IReadOnlyList<Guid> Duplicates,         // already processed (idempotent ack)
    IReadOnlyList<SyncRejection> Rejected,  // domain guard refused
    long LastContiguousSequence);           // per-branch cursor after this batch

public sealed record CloudChangeDto(
    Guid ChangeId,
    long Sequence,                    // per-branch ordering on the wire
    string Kind,
    string PayloadJson,
    DateTime CreatedAtUtc,
    string RequestedBy);

public sealed record PeerBranchDto(
    Guid CloudBranchId,
    Guid StoreBranchId,
    string Code,
    string Name);

public sealed record SyncPullResponse(
    IReadOnlyList<CloudChangeDto> Changes,
    long LastSequence,
    IReadOnlyList<PeerBranchDto> Branches); // roster, piggybacked on every pull

public sealed record ChangeResultDto(
    Guid ChangeId,
    string Status,    // applied | skipped | failed
    string Detail);

public sealed record SyncResultsRequest(
    IReadOnlyList<ChangeResultDto> Results);
