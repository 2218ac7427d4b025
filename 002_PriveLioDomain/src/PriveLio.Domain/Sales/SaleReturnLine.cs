/*
 * Holds one returned sale line with its quantities, net, tax and cost, and the stock state the
 * goods go back into. It is a plain data holder.
 */
using PriveLio.Domain.Inventory;

namespace PriveLio.Domain.Sales;

public sealed class SaleReturnLine
{
    public Guid Id { get; set; }
    public decimal BaseQty { get; set; }
    public decimal Cost { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Factor { get; set; }
    public decimal Net { get; set; }
    public string? PriceReason { get; set; }
    public Guid ProductId { get; set; }
    public StockState RestockState { get; set; }
    public Guid ReturnId { get; set; }
    /// <summary>
    /// Nullable, so a returned line need not point to a specific sale line.
    /// </summary>
    public Guid? SaleLineId { get; set; }
    public decimal Tax { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public decimal UnitQty { get; set; }
    public string? UrduName { get; set; }
}
