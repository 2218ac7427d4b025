/*
 * Declares immutable positional records for party opening balances and statements, where a
 * statement nests its lines.
 */
namespace PriveLio.Contracts.V1;

public sealed record OpeningBalanceDto(
    Guid Id,
    string Number,
    PartyTypeDto PartyType,
    Guid PartyId,
    string PartyName,
    decimal Amount,
    DateOnly AsOfDate,
    decimal OpeningTotal,
    decimal BalanceAfter);

/// <summary>
/// SourceId and Settles default to null, so callers may omit them.
/// </summary>
public sealed record StatementLineDto(
    DateOnly Date,
    DateTime PostedAtUtc,
    string DocumentNumber,
    string SourceType,
    string Memo,
    decimal Debit,
    decimal Credit,
    decimal Balance,
    Guid? SourceId = null,
    IReadOnlyList<SettlementDto>? Settles = null);

/// <summary>
/// The trailing parameters are optional: AdvanceBalance defaults to zero and the three lists to
/// null, not empty.
/// </summary>
public sealed record StatementDto(
    PartyTypeDto PartyType,
    Guid PartyId,
    string PartyName,
    DateOnly? From,
    DateOnly? To,
    decimal OpeningBalance,
    IReadOnlyList<StatementLineDto> Lines,
    decimal ClosingBalance,
    decimal AdvanceBalance = 0m,
    IReadOnlyList<StatementLineDto>? AdvanceLines = null,
    IReadOnlyList<OpenItemDto>? OpenItems = null,
    IReadOnlyList<StatementBillDto>? Bills = null);
