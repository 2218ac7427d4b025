namespace PriveLio.Contracts.V1;

/// <summary>
/// One row of any account's ledger view.
/// </summary>
public sealed record LedgerLineDto(
    Guid EntryId,
    string EntryNumber,
    DateOnly Date,
    DateTime PostedAtUtc,
    string SourceType,
    Guid SourceId,
    string? SourceNumber,
    string? Memo,
    string? Party,
    decimal Debit,
    decimal Credit,
    decimal Balance);

/// <summary>
/// Account-scoped ledger for the General Ledger Book report — one account, the
/// requested date range, opening/closing balances, and a paged line stream.
/// </summary>
public sealed record AccountLedgerDto(
    string Code,
    string Name,
    string Type,
    DateOnly? From,
    DateOnly? To,
    decimal OpeningBalance,
    IReadOnlyList<LedgerLineDto> Lines,
    decimal TotalDebit,
    decimal TotalCredit,
    decimal ClosingBalance,
    int Page,
    int PageSize,
    int Total);
