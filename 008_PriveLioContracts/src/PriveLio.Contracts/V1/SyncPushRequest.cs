/*
 * Records for a push: a branch, an authority epoch, events and an optional device report counting
 * waiting and refused items.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

public sealed record SyncPushRequest(
    Guid StoreBranchId,
    int AuthorityEpoch,
    IReadOnlyList<SyncEventDto> Events,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SyncDeviceReport? Device = null);

public sealed record SyncDeviceReport(
    int Waiting,
    DateTime? OldestWaitingAtUtc,
    int Refused,
    DateTime? OldestRefusedAtUtc,
    string? OldestRefusedType,
    long? OldestRefusedSequence,
    string? OldestRefusedReason);
