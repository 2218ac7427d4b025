/*
 * A fixed price for one product unit within a price list.
 */
namespace PriveLio.Domain.Pricing;

public sealed class PriceListItem
{
    public Guid Id { get; set; }
    public decimal Price { get; set; }
    public Guid PriceListId { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductUnitId { get; set; }
}
