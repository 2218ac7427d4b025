namespace PriveLio.Contracts.V1;

/// <summary>
/// An inbound change received and tracked with a status until it is settled.
/// </summary>
public sealed record InboundChangeDto(
    Guid Id,
    long Sequence,
    string Kind,
    string Subject,
    string Summary,
    string RequestedBy,
    DateTime CreatedAtUtc,
    DateTime ReceivedAtUtc,
    string Status,
    string Detail,
    string Local,
    DateTime? SettledAtUtc,
    bool Reported);
