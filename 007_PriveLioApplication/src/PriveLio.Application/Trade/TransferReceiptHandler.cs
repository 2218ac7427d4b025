using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// cloud → branch: a destination branch says it received a transfer (possibly short). Closes the loop on
/// the sender's outbox row. Changes no stock and creates no movement — it is a statement about goods that
/// already left once, recorded when they left.
/// </summary>
public sealed class TransferReceiptHandler : IInboundChangeHandler
{
    private readonly IStoreDb db;

    public TransferReceiptHandler(IStoreDb db) => this.db = db;

    public string Kind => "branch_transfer.receipt";

    public async Task HandleAsync(InboundChange change, Actor cloud, CancellationToken ct)
    {
        var p = CloudChangeService.Read<TransferReceivedPayload>(change);

        // The transfer must be one THIS branch sent.
        var t = await db.BranchTransfers.Include(t => t.Lines)
                        .SingleOrDefaultAsync(t => t.Id == p.TransferId, ct);
        if (t is null)
        {
            change.Status = InboundChangeStatus.Rejected;
            change.Detail = "No transfer with that ID was sent from this branch.";
            return;
        }

        change.Subject = $"Transfer {t.Number} received at {t.ToBranchCode}";
        change.Summary = p.Short
            ? $"Received short: Rs {p.ReceivedValue:#,##0.00} of Rs {t.ValueTotal:#,##0.00}"
            : "Received in full";

        foreach (var line in t.Lines)
            line.ReceivedBaseQty = p.Lines.FirstOrDefault(l => l.LineId == line.Id)?.ReceivedBaseQty ?? line.ReceivedBaseQty;

        t.Status          = p.Short ? BranchTransferStatus.ReceivedShort : BranchTransferStatus.Received;
        t.ReceivedValue   = p.ReceivedValue;
        t.ReceiptNumber   = p.ReceiptNumber;
        t.ReceivedAtUtc   = change.CreatedAtUtc;

        change.Status = InboundChangeStatus.Applied;
        change.Detail = p.Note;
    }
}
