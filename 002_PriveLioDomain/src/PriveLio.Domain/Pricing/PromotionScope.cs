/*
 * What a promotion covers, from everything down to chosen products.
 */
namespace PriveLio.Domain.Pricing;

public enum PromotionScope
{
    Everything = 1,
    Brand = 2,
    Category = 3,
    Products = 4,
}
