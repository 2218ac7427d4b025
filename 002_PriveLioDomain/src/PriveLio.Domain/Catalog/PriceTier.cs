/*
 * Price tiers, numbered from 1, so 0 matches none.
 */
namespace PriveLio.Domain.Catalog;

public enum PriceTier
{
    Retail = 1,
    Wholesale = 2,
}
