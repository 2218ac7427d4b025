/*
 * Condition of stock: sellable, damaged or quarantined, numbered 1 to 3.
 */
namespace PriveLio.Domain.Inventory;

public enum StockState
{
    Sellable = 1,
    Damaged = 2,
    Quarantined = 3,
}
