/*
 * Describes one purchase line: product, unit, quantity, free quantity, unit cost and discount,
 * with an optional order line, expiry date, batch number and lots.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// BatchNo and Lots are omitted from serialized JSON when null.
/// </summary>
public sealed record PurchaseLineInput(
    Guid ProductId, 
    Guid UnitId, 
    decimal Qty, 
    decimal FreeQty, 
    decimal UnitCost, 
    decimal DiscountAmount, 
    Guid? PurchaseOrderLineId = null, 
    DateOnly? ExpiryDate = null, 
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? BatchNo = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] IReadOnlyList<LotInput>? Lots = null);
