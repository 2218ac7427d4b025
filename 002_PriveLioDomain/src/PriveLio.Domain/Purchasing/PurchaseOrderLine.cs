/*
 * Holds one product line of a purchase order with its quantities in base units. It derives how
 * much is still awaited from what was ordered, received and cancelled.
 */
namespace PriveLio.Domain.Purchasing;

public sealed class PurchaseOrderLine
{
    public Guid Id { get; set; }
    public decimal BilledValue { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Factor { get; set; }
    public decimal FreeReceivedBaseQty { get; set; }
    public int LineNo { get; set; }
    public Guid OrderId { get; set; }
    public decimal OrderedBaseQty { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductUnitId { get; set; }
    public decimal Qty { get; set; }
    public decimal ReceivedBaseQty { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string UnitCode { get; set; } = string.Empty;
    public decimal UnitCost { get; set; }
    public decimal CancelledBaseQty { get; set; }

    /// <summary>
    /// The result is clamped at zero, so over-receiving never gives a negative value. For example,
    /// ordered 10, received 6 and cancelled 2 gives 2, while ordered 10, received 9 and cancelled 3
    /// gives -2, which is returned as 0.
    /// </summary>
    public decimal OutstandingBaseQty => Math.Max(0m, OrderedBaseQty - ReceivedBaseQty - CancelledBaseQty);
}
