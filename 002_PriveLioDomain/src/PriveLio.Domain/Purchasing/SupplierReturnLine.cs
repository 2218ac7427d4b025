/*
 * Holds one returned product line with its unit and base quantities, cost, claim amount and the
 * stock state it leaves from. It can optionally point to the receipt it came from.
 */
using PriveLio.Domain.Inventory;

namespace PriveLio.Domain.Purchasing;

public sealed class SupplierReturnLine
{
    public Guid Id { get; set; }
    public decimal BaseQty { get; set; }
    public decimal ClaimAmount { get; set; }
    public decimal Cost { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Factor { get; set; }
    /// <summary>
    /// The receipt link and LastReceivedOn are nullable, so a line can be returned without naming
    /// its source receipt.
    /// </summary>
    public Guid? FromReceiptId { get; set; }
    public string? FromReceiptNumber { get; set; }
    public DateOnly? LastReceivedOn { get; set; }
    public int LineNo { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductUnitId { get; set; }
    public decimal Qty { get; set; }
    public Guid ReturnId { get; set; }
    public string Sku { get; set; } = string.Empty;
    public StockState State { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
}
