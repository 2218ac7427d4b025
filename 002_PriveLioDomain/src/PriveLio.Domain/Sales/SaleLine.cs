/*
 * Holds one sold product line as mutable data. It records quantity in the sold unit and in base
 * units, price, discount and tax figures, cost, optional measurement details and the quantities
 * and amounts later returned. Every amount is stored, and nothing in this class derives one from
 * another.
 */
using PriveLio.Domain.Pricing;

namespace PriveLio.Domain.Sales;

public sealed class SaleLine
{
    public Guid Id { get; set; }
    public decimal BaseQty { get; set; }
    public decimal Cost { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal Discount { get; set; }
    public string? DiscountReason { get; set; }
    public decimal Factor { get; set; }
    public decimal Gross { get; set; }
    public int LineNo { get; set; }
    /// <summary>
    /// The Measure fields are all nullable, so a line sold without a measuring device leaves them
    /// null.
    /// </summary>
    public decimal? MeasureAmount { get; set; }
    public string? MeasureDevice { get; set; }
    public string? MeasureRaw { get; set; }
    public string? MeasureReason { get; set; }
    public string? MeasureSource { get; set; }
    public decimal Net { get; set; }
    /// <summary>
    /// Set when the line fulfils a customer order line. Null otherwise.
    /// </summary>
    public Guid? OrderLineId { get; set; }
    public string? PctCode { get; set; }
    public string? PriceNote { get; set; }
    public PriceSource PriceSource { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductUnitId { get; set; }
    public decimal Qty { get; set; }
    public Guid SaleId { get; set; }
    public string Sku { get; set; } = string.Empty;
    public decimal Tax { get; set; }
    public string TaxCategory { get; set; } = string.Empty;
    public decimal TaxRate { get; set; }
    public bool ThirdSchedule { get; set; }
    public decimal Total { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public string UnitName { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    /// <summary>
    /// The Returned figures start at zero and accumulate as returns are posted against the line.
    /// </summary>
    public decimal ReturnedBaseQty { get; set; }
    public decimal ReturnedCost { get; set; }
    public decimal ReturnedNet { get; set; }
    public decimal ReturnedTax { get; set; }
    public string? UrduName { get; set; }
}
