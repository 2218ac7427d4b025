namespace PriveLio.Contracts.V1;

/// <summary>
/// A configured money source/account (cash float, till, MoMo wallet, bank account).
/// </summary>
public sealed record MoneyAccountDto(
    Guid Id,
    MoneyAccountKindDto Kind,
    TenderDto Tender,
    string Name,
    string Number,
    string NumberShown,
    string Code,
    bool IsMain,
    bool IsActive,
    int Version,
    string Label,
    decimal? OpeningBalance = null,
    bool? HasPostings = null);

/// <summary>
/// Payload for recording an opening balance.
/// </summary>
public sealed record MoneyOpeningInput(
    decimal Amount,
    DateOnly? AsOfDate,
    string? Notes = null);

/// <summary>
/// Command for posting an opening balance.
/// </summary>
public sealed record PostMoneyOpeningRequest(
    Guid CommandId,
    decimal Amount,
    DateOnly? AsOfDate,
    string? Notes,
    bool Adjustment = false);

/// <summary>
/// A posted opening balance.
/// </summary>
public sealed record MoneyOpeningDto(
    Guid Id,
    string Number,
    Guid MoneyAccountId,
    string AccountName,
    string AccountCode,
    string Kind,
    decimal Amount,
    DateOnly AsOfDate,
    string? Notes,
    decimal OpeningTotal,
    decimal BalanceAfter,
    DateTime PostedAtUtc);
