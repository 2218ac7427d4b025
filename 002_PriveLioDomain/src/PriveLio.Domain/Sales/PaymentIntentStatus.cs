/*
 * Payment intent states, numbered 1 to 7, so 0 names none.
 */
namespace PriveLio.Domain.Sales;

public enum PaymentIntentStatus
{
    Pending = 1,
    Processing = 2,
    Paid = 3,
    Failed = 4,
    Expired = 5,
    Cancelled = 6,
    Refunded = 7,
}
