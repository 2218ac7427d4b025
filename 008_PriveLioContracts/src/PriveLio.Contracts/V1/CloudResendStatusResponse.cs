/*
 * Immutable status record that summarises a resend's counts and timestamps; the resend id and each
 * timestamp are nullable, so they may be absent.
 */
namespace PriveLio.Contracts.V1;

public sealed record CloudResendStatusResponse(
    Guid? ResendId,
    string State,
    int Received,
    int Accepted,
    int Known,
    int Conflicts,
    DateTime? StartedAtUtc,
    DateTime? FinishedAtUtc,
    DateTime? RebuiltAtUtc,
    long LastContiguousSequence);
