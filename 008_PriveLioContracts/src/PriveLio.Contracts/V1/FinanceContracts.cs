
namespace PriveLio.Contracts.V1;

/// <summary>One cash-in/out movement on the cashbook.</summary>
public sealed record CashMovementDto(
    Guid Id,
    string Number,
    string Kind,
    string Category,
    string CategoryName,
    decimal Amount,
    TenderDto? Tender,
    string? Payee,
    string? Reference,
    string? Notes,
    DateOnly BusinessDate,
    DateTime PostedAtUtc,
    string StaffName,
    string Status = "posted",
    DocumentVoidDto? Void = null,
    Guid? MoneyAccountId = null,
    string? MoneyAccount = null,
    Guid? ToMoneyAccountId = null,
    string? ToMoneyAccount = null,
    string? ApprovedBy = null);

/// <summary>Lock the books through a date.</summary>
public sealed record PeriodLockRequest(DateOnly? ClosedThrough, string? Reason);

public sealed record PeriodLockDto(DateOnly? ClosedThrough);

public sealed record SaveTaxProfileRequest(
    string Mode,
    string Route,
    string? Ntn,
    string? Strn,
    string? RegisteredName,
    string? RegisteredAddress,
    DateOnly? EffectiveFrom,
    bool OutageQueueAllowed,
    string? MockBehaviour,
    int? ExpectedVersion);

/// <summary>Pay an expense from a counter's drawer (cash) or a money account.</summary>
public sealed record PostExpenseRequest(
    Guid CommandId,
    string Category,
    decimal Amount,
    TenderDto Tender,
    Guid? CounterId,
    string? Payee,
    string? Reference,
    string? Notes,
    Guid? DraftId = null,
    int? DraftVersion = null,
    Guid? MoneyAccountId = null);

/// <summary>A bank deposit, a withdrawal, or a transfer between the shop's money accounts.</summary>
public sealed record PostCashTransferRequest(
    Guid CommandId,
    string Kind,
    decimal Amount,
    Guid? CounterId,
    string? Reference,
    string? Notes,
    Guid? MoneyAccountId,
    Guid? ToMoneyAccountId,
    Guid? ApprovalId = null);
