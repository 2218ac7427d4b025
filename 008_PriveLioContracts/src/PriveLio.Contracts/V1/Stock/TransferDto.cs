namespace PriveLio.Contracts.V1;

/// <summary>One inter-store transfer from <see cref="From"/> to <see cref="To"/>.</summary>
public sealed record TransferDto(
    Guid Id,
    string Number,
    string From,
    string To,
    DateOnly BusinessDate,
    DateTime PostedAtUtc,
    string Reason,
    decimal ValueTotal,
    IReadOnlyList<TransferLineDto> Lines,
    string? StaffName = null);
