using PriveLio.Contracts.Common;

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
