/*
 * Purchase order states, numbered 1 to 5, so 0 names none.
 */
namespace PriveLio.Domain.Purchasing;

public enum PurchaseOrderStatus
{
    Open = 1,
    PartlyReceived = 2,
    Received = 3,
    Closed = 4,
    Cancelled = 5,
}
