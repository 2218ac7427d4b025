/*
 * Immutable positional record carrying one branch transfer, its lines and optional receipt and
 * approval data.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// Record equality compares Lines by reference, so equal content in separate lists still differs.
/// </summary>
public sealed record BranchTransferDto(
    Guid Id,
    string Number,
    string ToBranch,
    string Status,
    DateOnly BusinessDate,
    DateTime DispatchedAtUtc,
    string Reason,
    decimal ValueTotal,
    decimal? ReceivedValue,
    string ReceiptNumber,
    DateTime? ReceivedAtUtc,
    IReadOnlyList<BranchTransferLineDto> Lines,
    string? ApprovedBy = null);
