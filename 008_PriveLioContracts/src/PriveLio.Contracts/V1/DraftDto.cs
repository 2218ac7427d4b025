/*
 * Defines a positional record carrying one draft with its audit stamps, optional typed content
 * sections, lines and problems.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// As a record, it compares by value, but its two list members compare by reference.
/// </summary>
public sealed record DraftDto(
    Guid Id,
    string Kind,
    string Title,
    Guid? SupplierId,
    int LineCount,
    decimal? Amount,
    int Version,
    string CreatedBy,
    DateTime CreatedAtUtc,
    string UpdatedBy,
    DateTime UpdatedAtUtc,
    bool IsMine,
    PurchaseDraftContent? Purchase,
    StockAdjustmentDraftContent? Adjustment,
    ExpenseDraftContent? Expense,
    IReadOnlyList<DraftLineDto> Lines,
    IReadOnlyList<DraftProblemDto> Problems);
