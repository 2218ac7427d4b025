/*
 * States of an outgoing branch transfer, from dispatched to received.
 */
namespace PriveLio.Domain.Inventory;

public enum BranchTransferStatus
{
    Dispatched = 1,
    Received = 2,
    ReceivedShort = 3,
}
