/*
 * Location kinds, shop floor or warehouse, numbered 1 and 2.
 */
namespace PriveLio.Domain.Store;

public enum LocationKind
{
    ShopFloor = 1,
    Warehouse = 2,
}
