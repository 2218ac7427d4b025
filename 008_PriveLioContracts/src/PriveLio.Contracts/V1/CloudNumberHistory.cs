/*
 * Two immutable records: a response that pairs a highest sequence with a list of document-number
 * entries.
 */
namespace PriveLio.Contracts.V1;

public sealed record CloudNumbersResponse(
    long HighestSequence,
    IReadOnlyList<CloudDocumentNumberDto> Documents);

/// <summary>
/// CounterId, DocumentId and BusinessDate are nullable, so an entry may omit any of them.
/// </summary>
public sealed record CloudDocumentNumberDto(
    string EventType,
    string Field,
    Guid? CounterId,
    string Number,
    Guid? DocumentId,
    long Sequence,
    DateOnly? BusinessDate);
