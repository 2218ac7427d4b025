/*
 * Immutable records carrying order-creation input with its lines, per-line quantity entries, and
 * an advances report of per-customer amounts with a total.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

public sealed record OrderLineInput(Guid ProductId, Guid UnitId, decimal Qty,
    decimal? ManualPrice = null, decimal? DiscountPercent = null, string? Note = null);

/// <summary>
/// When serialized, HeldBillId is left out of the JSON if null instead of being written as null;
/// reading JSON is unaffected.
/// </summary>
public sealed record CreateOrderRequest(Guid CommandId, Guid CustomerId, IReadOnlyList<OrderLineInput> Lines,
    DateOnly? ReserveUntil, string? Notes,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? HeldBillId = null);

public sealed record OrderQtyInput(Guid OrderLineId, decimal Qty);

public sealed record AdvanceRowDto(Guid CustomerId, string Name, string Phone,
    decimal Received, decimal Used, decimal Refunded, decimal Balance);
public sealed record AdvancesReportDto(DateOnly AsOf, IReadOnlyList<AdvanceRowDto> Rows, decimal Total);
