/*
 * Stock count states: counting, posted or cancelled, numbered 1 to 3.
 */
namespace PriveLio.Domain.Inventory;

public enum StockCountStatus
{
    Counting = 1,
    Posted = 2,
    Cancelled = 3,
}
