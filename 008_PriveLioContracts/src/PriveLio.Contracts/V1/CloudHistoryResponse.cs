/*
 * Immutable record holding a page of sync events, sequence markers, an authority epoch and a More
 * flag.
 */
namespace PriveLio.Contracts.V1;

public sealed record CloudHistoryResponse(
    IReadOnlyList<SyncEventDto> Events,
    long HighestSequence,
    long LastContiguousSequence,
    int AuthorityEpoch,
    bool More
);
