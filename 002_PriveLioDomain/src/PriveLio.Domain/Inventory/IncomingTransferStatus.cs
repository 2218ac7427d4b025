namespace PriveLio.Domain.Inventory;

public enum IncomingTransferStatus
{
    Awaiting = 1,
    Received = 2,
    ReceivedShort = 3,
}
