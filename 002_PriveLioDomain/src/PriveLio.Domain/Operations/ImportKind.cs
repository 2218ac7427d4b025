/*
 * What an import loads, numbered 1 to 4.
 */
namespace PriveLio.Domain.Operations;

public enum ImportKind
{
    Products = 1,
    Customers = 2,
    Suppliers = 3,
    OpeningStock = 4,
}
