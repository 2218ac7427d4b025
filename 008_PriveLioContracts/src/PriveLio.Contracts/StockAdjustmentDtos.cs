using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

// Story 4-3 — stock adjustment contracts.

/// <summary>
/// One adjustment line. For <c>recount</c> only <c>productId</c>+<c>unitId</c>+<c>qty</c> (counted_pcs) are
/// set — the server classifies + values it (UnitCost/State/ExpiryDate/BatchNo/LotId must be null). For
/// <c>damage</c>/<c>writeoff</c>/<c>own_use</c>: State/ExpiryDate/BatchNo optional (UX-DR124). For
/// <c>writeoff</c>: FromLots (deplete those lots fully) or UnitCost (synthetic Batch→Lot, UX-DR123).
/// <c>CorrectsLineId</c>: optional — when this line is itself a correction of an
/// earlier posted line, carry that earlier line's id here; the server validates it BEFORE anything persists
/// (NonNegativeStock §10.5). Plain additive field — non-breaking.
/// </summary>
public sealed record StockAdjustmentLineInput(
    Guid ProductId,
    Guid UnitId,
    decimal Qty,
    decimal? UnitCost,
    StockStateDto? State = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] DateOnly? ExpiryDate = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BatchNo = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<LotInput>? FromLots = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? CorrectsLineId = null);

public sealed record PostStockAdjustmentRequest(
    Guid CommandId,
    AdjustmentKindDto Kind,
    IReadOnlyList<StockAdjustmentLineInput> Lines,
    string Reason,
    Guid? DraftId = null,
    int? DraftVersion = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? CorrectsAdjustmentId = null);
