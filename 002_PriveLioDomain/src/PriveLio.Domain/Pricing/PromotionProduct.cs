/*
 * Links one product to a promotion whose scope is Products.
 */
namespace PriveLio.Domain.Pricing;

public sealed class PromotionProduct
{
    public Guid ProductId { get; set; }
    public Guid PromotionId { get; set; }
}
