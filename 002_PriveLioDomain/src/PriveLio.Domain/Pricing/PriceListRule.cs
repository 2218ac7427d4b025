/*
 * A discount percent in a price list, optionally narrowed to a brand or category.
 */
namespace PriveLio.Domain.Pricing;

public sealed class PriceListRule
{
    public Guid Id { get; set; }
    public Guid? BrandId { get; set; }
    public string? Category { get; set; }
    public decimal DiscountPercent { get; set; }
    public Guid PriceListId { get; set; }
}
