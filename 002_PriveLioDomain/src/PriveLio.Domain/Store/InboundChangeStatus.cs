/*
 * States of an inbound change, numbered 1 to 6.
 */
namespace PriveLio.Domain.Store;

public enum InboundChangeStatus
{
    Applied = 1,
    Conflict = 2,
    Rejected = 3,
    ResolvedCloud = 4,
    ResolvedLocal = 5,
    Waiting = 6,
}
