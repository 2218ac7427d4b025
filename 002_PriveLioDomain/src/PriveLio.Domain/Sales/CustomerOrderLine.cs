/*
 * Holds one customer order line with its price details and its quantities in base units. It
 * derives what is still open and what still needs reserving.
 */
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Pricing;

namespace PriveLio.Domain.Sales;

public sealed class CustomerOrderLine
{
    public Guid Id { get; set; }
    public decimal DeliveredBaseQty { get; set; }
    public string Description { get; set; } = string.Empty;
    public decimal? DiscountPercent { get; set; }
    public decimal Factor { get; set; }
    public int LineNo { get; set; }
    public string? Note { get; set; }
    public Guid OrderId { get; set; }
    public decimal OrderedBaseQty { get; set; }
    public string? PriceNote { get; set; }
    public PriceSource PriceSource { get; set; }
    /// <summary>
    /// PriceTier and DiscountPercent are nullable, so a line may carry no tier and no discount
    /// percent.
    /// </summary>
    public PriceTier? PriceTier { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductUnitId { get; set; }
    public decimal ReservedBaseQty { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string UnitCode { get; set; } = string.Empty;
    public decimal UnitPrice { get; set; }
    public string? UrduName { get; set; }
    public decimal CancelledBaseQty { get; set; }

    /// <summary>
    /// Both values clamp at zero. Example: ordered 10, delivered 3 and cancelled 1 gives open 6;
    /// with 4 reserved, awaiting is 2; with 8 reserved, awaiting is 0, not -2. Over-delivery
    /// likewise gives open 0.
    /// </summary>
    public decimal OpenBaseQty => Math.Max(0m, OrderedBaseQty - DeliveredBaseQty - CancelledBaseQty);
    /// <summary>Still to deliver and not yet reserved from stock.</summary>
    public decimal AwaitingBaseQty => Math.Max(0m, OpenBaseQty - ReservedBaseQty);
}
