/*
 * Immutable reply record that lists event ids as accepted or known, lists conflicts, and gives a
 * contiguous sequence and state string.
 */
namespace PriveLio.Contracts.V1;

public sealed record CloudResendResponse(
    IReadOnlyList<Guid> Accepted,
    IReadOnlyList<Guid> Known,
    IReadOnlyList<SyncRejection> Conflicts,
    long LastContiguousSequence,
    string State);
