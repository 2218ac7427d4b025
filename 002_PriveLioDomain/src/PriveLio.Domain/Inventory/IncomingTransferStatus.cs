/*
 * States of an incoming transfer, from arrived to received.
 */
namespace PriveLio.Domain.Inventory;

public enum IncomingTransferStatus
{
    Arrived = 1,
    Received = 2,
    ReceivedShort = 3,
}
