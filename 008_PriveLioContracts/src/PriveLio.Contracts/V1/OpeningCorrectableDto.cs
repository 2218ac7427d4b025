namespace PriveLio.Contracts.V1;

/// <summary>
/// An existing opening-balance document available for correction.
/// </summary>
public sealed record OpeningCorrectableDto(
    Guid AdjustmentId,
    string? Number,
    DateOnly BusinessDate,
    string Reason,
    string Status,
    IReadOnlyList<OpeningCorrectableLineDto> Lines);
