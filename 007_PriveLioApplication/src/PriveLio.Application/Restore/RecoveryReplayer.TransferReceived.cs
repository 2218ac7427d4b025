/*
 * Replays the counting-in of a transfer another branch sent to this store. The incoming transfer
 * must already be on this PC and still Arrived. Each line takes its counted quantity from the
 * payload, or its full sent quantity when the payload omits it, and is received into one location
 * as a transfer-in movement. The header then gets its received and short values and a Received or
 * ReceivedShort status. A journal entry splits the in-transit value between received stock and the
 * shortfall, and the linked inbound change, if any, is marked Applied.
 */
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

/// <summary>
/// Re-invents composite business events on this PC from the portable ones that arrived from
/// Cloud.
/// </summary>
public sealed partial class RecoveryReplayer
{
    /// <exception cref="NotRecoveredException">The PC has not received this transfer yet.</exception>
    private async Task TransferReceivedAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        // Keyed by the payload's transferId, matched against the incoming transfer's own id.
        var id = Payload.Get<Guid>(p, "transferId");

        var incoming = await _db.IncomingTransfers.Include(t => t.Lines)
                               .SingleOrDefaultAsync(t => t.Id == id, ct)
                       ?? throw new NotRecoveredException(
                              "This PC does not have the transfer yet. Once it appears under " +
                              "Transfers › Incoming (after the next sync), count it in there " +
                              "as it was counted on the old store PC.");

        // The store keeps receiving both while the event is queued and while the replay runs;
        // a delivery that has since been dropped or recorded again by hand must not be
        // replayed a second time.
        if (incoming.Status is not IncomingTransferStatus.Arrived) return;

        var actor = await ActorAsync(owner, e, p, ct, "staffId", "staffName");

        var store = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var locationId = p.GuidOrNull("locationId") ?? store.DefaultLocationId;
        // Without a businessDate, the date is derived by the clock from the event's time.
        var businessDate = p.DateOrNull("businessDate") ?? _clock.BusinessDate(e.OccurredAtUtc);

        incoming.ReceiptNumber = Payload.Str(p, "receiptNumber");

        // Counted lines are keyed by lineId, so two payload entries with the same lineId make
        // ToDictionary throw.
        var counted = Payload.Each(p, "lines").ToDictionary(l => l.Get<Guid>("lineId"));

        foreach (var line in incoming.Lines.OrderBy(l => l.LineNo))
        {
            // A line missing from the payload gets a default JsonElement whose ValueKind is
            // Undefined, so every check below treats it as uncounted and received in full.
            var c   = counted.TryGetValue(line.Id, out var cid) ? cid : default(JsonElement);
            var qty = c.ValueKind == JsonValueKind.Object
                ? c.Dec("receivedBaseQty")
                : line.BaseQty;

            line.ReceivedBaseQty = qty;
            // Received value is the payload's receivedValue when given, the full line value when
            // the whole quantity arrived, and otherwise a pro-rata share. Example: 10 sent worth
            // 250 and 4 counted gives 250 times 4 divided by 10, which is 100.
            line.ReceivedValue = c.ValueKind == JsonValueKind.Object
                && c.DecOrNull("receivedValue") is { } v
                ? v
                : qty == line.BaseQty
                    ? line.Value
                    : Money.Round(line.Value * qty / line.BaseQty);

            // A line counted at zero or less keeps its figures but moves no stock and needs no
            // product.
            if (qty <= 0) continue;

            var chosen = c.ValueKind == JsonValueKind.Object
                ? c.GuidOrNull("productId")
                : null;
            // The product chosen on the count wins, then the product this line was already matched
            // to locally, then the sender's product id.
            var productId = chosen ?? line.LocalProductId ?? line.ProductId;

            if (!await _db.Products.AnyAsync(x => x.Id == productId, ct))
                throw new NotRecoveredException($"The item '{line.Title}' was counted into is not on this PC.");

            // LocalProductId stays, so every later event - stocktake, supplier invoice,
            // transfer out from here - finds the same product again.
            line.LocalProductId = productId;

            // Received in base units with factor 1, at the line's received value, with lots built
            // from the line for the counted quantity.
            await _stock.ReceiveAsync(actor, locationId, productId,
                StockState.Sellable, qty, line.ReceivedValue ?? 0m,
                MovementType.TransferIn,
                new MovementSource("branch_receipt", incoming.Id, line.Id, businessDate,
                    incoming.ReceiptNumber),
                new UnitSnapshot(line.BaseUnitCode, qty, 1m),
                ct,
                BranchTransferService.ReceivedLots(line, qty, null, businessDate));
        }

        // Header totals are recomputed from all lines, zero lines included. Example: total 300 and
        // received 250 give a short value of 50.
        incoming.ReceivedValue = incoming.Lines.Sum(l => l.ReceivedValue ?? 0m);
        incoming.ShortValue = incoming.ValueTotal - incoming.ReceivedValue;
        // Any short line makes the whole transfer ReceivedShort; an over-counted line does not
        // offset it.
        incoming.Status = incoming.Lines.Any(l => l.ReceivedBaseQty < l.BaseQty)
            ? IncomingTransferStatus.ReceivedShort
            : IncomingTransferStatus.Received;

        incoming.Note = p.StrOrNull("note");
        incoming.ReceivedAtUtc = e.OccurredAtUtc;
        incoming.ReceivedBusinessDate = businessDate;
        incoming.ReceiveCommandId = p.GuidOrNull("commandId") ?? e.EventId;
        incoming.ReceivedBy = actor.StaffId;

        // Debits 1200 with the received value and 5100 with the shortfall, and credits 1300 with
        // the full total. It balances because ShortValue is ValueTotal minus ReceivedValue.
        if (incoming.ValueTotal > 0)
            await _journal.PostAsync(actor, businessDate, "branch_receipt",
                incoming.Id, incoming.ReceiptNumber,
                $"Received from {incoming.FromBranchCode}: {incoming.Number}", new JournalDraft()
                    .Debit("1200", incoming.ReceivedValue!.Value)
                    .Debit("5100", incoming.ShortValue!.Value)
                    .Credit("1300", incoming.ValueTotal),
                ct);

        // The inbound change linked to this transfer, if one exists, is marked Applied with a
        // recovery note, and its ReportedAtUtc is cleared.
        var change = await _db.InboundChanges.SingleOrDefaultAsync(c => c.Id == incoming.ChangeId, ct);
        if (change is not null)
        {
            change.Status = InboundChangeStatus.Applied;
            change.Detail = $"Counted in as {incoming.ReceiptNumber} (recovered from PriveLio Cloud after a restore).";
            change.SettledAtUtc = _clock.UtcNow;
            change.ReportedAtUtc = null;
        }
    }
}

/// <summary>
/// Thrown when an event cannot be placed on this PC; its message is shown to the user and says what
/// to do by hand.
/// </summary>
public sealed class NotRecoveredException : Exception
{
    public NotRecoveredException(string message) : base(message) { }
}
