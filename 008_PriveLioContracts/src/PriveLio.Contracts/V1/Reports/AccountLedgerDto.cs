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

/// <summary>One account of the chart with its balance as of the chart's date; a personal account names its group in <c>ParentCode</c>.</summary>
public sealed record AccountBalanceDto(
    string Code,
    string Name,
    string Type,
    bool IsSystem,
    bool IsActive,
    bool IsMoney,
    decimal Debit,
    decimal Credit,
    decimal Balance,
    string? ParentCode,
    Guid? MoneyAccountId);

/// <summary>The cash a counter's drawer holds; no counter = cash that went through none.</summary>
public sealed record DrawerCashDto(Guid? CounterId, string Code, string Name, decimal Balance);

/// <summary>The chart of accounts with balances, and the cash held per drawer.</summary>
public sealed record ChartOfAccountsDto(DateOnly AsOf, IReadOnlyList<AccountBalanceDto> Accounts, IReadOnlyList<DrawerCashDto> Drawers);
