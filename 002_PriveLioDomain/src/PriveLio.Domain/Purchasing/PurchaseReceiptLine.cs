/*
 * Holds one received product line as mutable data. It records quantity in the received unit and,
 * through Factor and BaseQty, in base units, along with its cost figures and optional batch and
 * expiry.
 */
namespace PriveLio.Domain.Purchasing;

public sealed class PurchaseReceiptLine
{
    public Guid Id { get; set; }
    public decimal BaseQty { get; set; }
    public string? BatchNo { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Discount { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public decimal Factor { get; set; }
    public decimal FreeQty { get; set; }
    public decimal Gross { get; set; }
    public decimal LandedCost { get; set; }
    public int LineNo { get; set; }
    public decimal Net { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductUnitId { get; set; }
    /// <summary>
    /// Nullable, so a receipt line may stand without a purchase order line behind it.
    /// </summary>
    public Guid? PurchaseOrderLineId { get; set; }
    public decimal Qty { get; set; }
    public Guid ReceiptId { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string UnitCode { get; set; } = string.Empty;
    public decimal UnitCost { get; set; }
    public string UnitName { get; set; } = string.Empty;
}
