/*
 * Replays stock sent from this store to another branch. It records the transfer with the
 * destination's identifiers, issues each line's stock from one location as transfer-out movements,
 * and posts the in-transit entry when the transfer carries value. A transfer already stored under
 * the event's id ends the replay with nothing written. The destination must already exist locally
 * as a peer branch; otherwise the event is refused with a message asking the user to sync and
 * record it by hand.
 */
using System.Text.Json;

using PriveLio.Application.Posting;
using PriveLio.Application.Sync;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;

using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    async Task TransferDispatchedAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = p.Id("id");
        if (await _db.BranchTransfers.AnyAsync(x => x.Id == id, ct))
            return;
        var toStore = p.Get<Guid>("toStoreBranchId");
        // Looked up by the destination's store branch id. The cloud id, code and name copied into
        // the transfer all come from this local row, not from the payload.
        var to = await _db.PeerBranches.AsNoTracking()
                     .SingleOrDefaultAsync(b => b.StoreBranchId == toStore, ct)
                 ?? throw new NotRecoveredException(
                     "The branch it was sent to is not known on this PC yet: "
                     + "sync with PriveLio Cloud, then record it by hand.");
        var actor = await ActorAsync(owner, e, p, ct, "staffId", "staffName");
        var store = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // Stock leaves from the payload's fromLocationId, or from the store default when that is
        // absent.
        var giver = p.GuidOrNull("fromLocationId") ?? store.DefaultLocationId;
        var on    = p.Date("businessDate");
        var t = new BranchTransfer
        {
            Id                = id,
            TenantId          = owner.TenantId,
            BranchId          = owner.BranchId,
            Number            = p.Str("number"),
            ToCloudBranchId   = to.CloudBranchId,
            ToStoreBranchId   = to.StoreBranchId,
            ToBranchCode      = to.Code,
            ToBranchName      = to.Name,
            FromLocationId    = giver,
            Reason            = p.StrOrNull("reason"),
            BusinessDate      = on,
            DispatchedAtUtc   = e.OccurredAtUtc,
            Status            = BranchTransferStatus.Dispatched,
            CommandId         = p.GuidOrNull("commandId") ?? e.EventId,
            StaffId           = actor.StaffId,
            ApprovedByName    = p.StrOrNull("approvedByName"),
        };
        var no = 0;
        foreach (var l in p.Each("lines"))
        {
            var m = await ProductOfAsync(l.Get<Guid>("productId"), "transfer", ct);
            var unitCode = l.StrOrNull("unitCode");
            // The unit is matched by exact, case-sensitive code only, with no unit-id lookup, and
            // falls back to the base unit when nothing matches.
            var u = m.Units.FirstOrDefault(x => x.Code == unitCode)
                    ?? m.BaseUnit;
            // The line's lots are used twice: stored as JSON on the line and passed to the issue
            // as preferred lots.
            var lots = LotsOf(l, "lots", "qty");
            // Factor is always the matched unit's own, while Qty, BaseQty and Value default to 0
            // when omitted; the line id is read from lineId rather than id.
            var line = new BranchTransferLine
            {
                Id         = l.Get<Guid>("lineId"),
                TransferId = t.Id,
                LineNo     = ++no,
                ProductId  = m.Id,
                Sku        = m.Sku,
                Description = m.DisplayName,
                UnitCode   = u.Code,
                Factor     = u.FactorToBase,
                Qty        = l.Dec("qty", 0m),
                BaseQty    = l.Dec("baseQty", 0m),
                Value      = l.Dec("value", 0m),
                LotsJson   = lots.Count == 0
                    ? null
                    : JsonSerializer.Serialize(
                        lots.Select(x => new LotDto(x.ExpiryDate, x.BatchNo, x.Qty)).ToList(),
                        ApiJson.Options),
            };
            // Issued as Sellable stock, with the payload's line value passed in as the value of
            // the movement.
            await _stock.IssueValueAsync(
                actor, giver, m.Id, StockState.Sellable, m.DisplayName,
                line.BaseQty, line.Value, MovementType.TransferOut,
                new MovementSource("branch_transfer", t.Id, line.Id, on),
                new UnitSnapshot(u.Code, line.Qty, u.FactorToBase),
                ct, prefer: lots);
            t.Lines.Add(line);
        }
        // The total defaults to the sum of line values: lines worth 40 and 60 give 100 when
        // valueTotal is missing.
        t.ValueTotal = p.Dec("valueTotal", t.Lines.Sum(x => x.Value));

        // dispatch -> Dr 1300 Branch transfer in transit, Cr 1200 FG.
        _db.BranchTransfers.Add(t);
        // A total of zero or less posts no journal entry, though the transfer and its movements
        // are still recorded.
        if (t.ValueTotal > 0)
            await _journal.PostAsync(
                actor, on, "branch_transfer", t.Id, t.Number,
                $"Sent to {to.Code}",
                new JournalDraft()
                    .Debit("1300", t.ValueTotal)
                    .Credit("1200", t.ValueTotal),
                ct);
    }
}
