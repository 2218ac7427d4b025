/*
 * Whether a product is goods or non-stock, numbered 1 and 2.
 */
namespace PriveLio.Domain.Catalog;

public enum ProductKind
{
    Goods = 1,

    NonStock = 2,
}
