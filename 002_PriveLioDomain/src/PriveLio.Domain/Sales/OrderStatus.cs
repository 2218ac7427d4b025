/*
 * Order states: open, completed or cancelled, numbered 1 to 3.
 */
namespace PriveLio.Domain.Sales;

public enum OrderStatus
{
    Open = 1,
    Completed = 2,
    Cancelled = 3,
}
