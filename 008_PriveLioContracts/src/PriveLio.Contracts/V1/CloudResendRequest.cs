/*
 * Immutable record that sends one batch of sync events for a resend; Final and Stopped default to
 * false.
 */
namespace PriveLio.Contracts.V1;

public sealed record CloudResendRequest(
    Guid StoreBranchId,
    int AuthorityEpoch,
    Guid ResendId,
    long UntilSequence,
    int Total,
    IReadOnlyList<SyncEventDto> Events,
    bool Final = false,
    bool Stopped = false);
