/*
 * Outbox message states, numbered 1 to 4, so 0 names none.
 */
namespace PriveLio.Domain.Operations;

public enum OutboxStatus
{
    Pending = 1,
    Sent = 2,
    Acknowledged = 3,
    DeadLetter = 4,
}
