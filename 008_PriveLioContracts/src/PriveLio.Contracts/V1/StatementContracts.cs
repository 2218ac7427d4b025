/*
 * Statement records: open items with amount, settled part, due figure and age in days; settlements
 * whose source identifier may be null; and bill lines.
 */
namespace PriveLio.Contracts.V1;

public sealed record OpenItemDto(
    string SourceType,
    Guid SourceId,
    string DocumentNumber,
    DateOnly Date,
    decimal Amount,
    decimal Settled,
    decimal Due,
    int AgeDays);

/// <summary>
/// Chosen defaults to false when the caller omits it.
/// </summary>
public sealed record SettlementDto(
    string SourceType,
    Guid? SourceId,
    string DocumentNumber,
    DateOnly Date,
    decimal Amount,
    bool Chosen = false);

public sealed record StatementBillItemDto(
    string Description,
    decimal Qty,
    string UnitCode,
    decimal UnitPrice,
    decimal Total);
