/*
 * Immutable V1 records carrying stock adjustment documents with their lines, plus payment
 * allocation inputs.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// Callers that omit the last two arguments get an OpeningValue of zero and a null CorrectsLineId.
/// </summary>
public sealed record StockAdjustmentLineDto(
    Guid ProductId,
    string Sku,
    string Description,
    string UnitCode,
    decimal Qty,
    decimal BaseQty,
    decimal UnitCost,
    decimal Value,
    StockStateDto State,
    decimal OpeningValue = 0,
    Guid? CorrectsLineId = null);

/// <summary>
/// Status defaults to "posted"; Void and both correction references stay null when omitted.
/// </summary>
public sealed record StockAdjustmentDto(
    Guid Id,
    string Number,
    AdjustmentKindDto Kind,
    string Reason,
    DateOnly BusinessDate,
    DateTime PostedAtUtc,
    decimal ValueTotal,
    string StaffName,
    IReadOnlyList<StockAdjustmentLineDto> Lines,
    string Status = "posted",
    DocumentVoidDto? Void = null,
    Guid? CorrectsAdjustmentId = null,
    string? CorrectsNumber = null);

/// <summary>
/// Amount is a decimal.
/// </summary>
public sealed record PaymentAllocationInput(
    string SourceType,
    Guid SourceId,
    decimal Amount);
