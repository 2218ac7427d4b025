/*
 * Immutable record types that carry a trial balance with per-row totals and journal entries made
 * of debit and credit lines.
 */
namespace PriveLio.Contracts.V1;

public sealed record TrialBalanceDto(
    DateOnly AsOf,
    IReadOnlyList<TrialBalanceRowDto> Rows,
    decimal TotalDebit,
    decimal TotalCredit,
    bool IsBalanced);

/// <summary>
/// Party is nullable, so consumers must handle lines that have none.
/// </summary>
public sealed record JournalLineDto(
    string AccountCode,
    string AccountName,
    decimal Debit,
    decimal Credit,
    string? Party);

public sealed record JournalEntryDto(
    Guid Id,
    string Number,
    DateOnly BusinessDate,
    DateTime PostedAtUtc,
    string SourceType,
    string SourceNumber,
    string? Memo,
    IReadOnlyList<JournalLineDto> Lines);
