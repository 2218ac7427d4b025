/*
 * Replays a stock transfer between two places. The handler skips ids it already has and requires
 * both places to exist locally. For each line it issues the value out of the source place. It then
 * reads which lots that issue consumed and receives the same quantity and value into the
 * destination, carrying those lots along. The issue must run before the lot scan, and the scan
 * before the receive.
 */
using System.Text.Json;
using PriveLio.Application.Parties;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    private async Task PlaceTransferAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        // A transfer already stored is not replayed.
        if (await _db.StockTransfers.AnyAsync(x => x.Id == id, ct)) return;
        var from = Payload.Get<Guid>(p, "fromLocationId"); var to = Payload.Get<Guid>(p, "toLocationId");
        // Exactly two matching places are required. A transfer whose from and to are the same
        // place counts 1 and also fails.
        if (await _db.Locations.CountAsync(l => l.Id == from || l.Id == to, ct) != 2)
            throw new NotRecoveredException(
                "One of its two places was added on the old store PC after the backup. Add the place again, then move the stock by hand.");
        var staff = await ActorAsync(owner, e, p, ct, "staffId", "staffName");
        var move = new StockTransfer
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId,
            Number = Payload.Str(p, "number"), FromLocationId = from, ToLocationId = to,
            Reason = Payload.StrOrNull(p, "reason"), BusinessDate = Payload.Date(p, "businessDate"),
            PostedAtUtc = e.OccurredAtUtc, CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            StaffId = staff.StaffId,
        };
        var n = 0;
        foreach (var l in Payload.Each(p, "lines"))
        {
            // A missing product fails the event with the "move between places" wording.
            var product = await ProductOfAsync(Payload.Get<Guid>(l, "productId"), "move between places", ct);
            var code = Payload.StrOrNull(l, "unitCode");
            // The line's unit is found by code; an absent or unknown code falls back to the
            // product's base unit.
            var u = product.Units.FirstOrDefault(x => x.Code == code) ?? product.BaseUnit;
            var line = new StockTransferLine
            {
                Id = Payload.GuidOrNull(l, "id") ?? Ids.New(), TransferId = move.Id, LineNo = ++n, ProductId = product.Id,
                Sku = product.Sku, Description = product.DisplayName, UnitCode = u.Code,
                Factor = Payload.Dec(l, "factor", u.FactorToBase), Qty = Payload.Dec(l, "qty"),
                BaseQty = Payload.Dec(l, "baseQty"), Value = Payload.Dec(l, "value"),
            };
            // One source serves both the issue and the receipt, so both movements point at the
            // same transfer line.
            var src = new MovementSource("stock_transfer", move.Id, line.Id, move.BusinessDate);
            var snap = new UnitSnapshot(u.Code, line.Qty, u.FactorToBase);
            var taken = new List<LotTake>();
            await _stock.IssueValueAsync(staff, from, product.Id, StockState.Sellable, product.DisplayName, line.BaseQty,
                line.Value, MovementType.TransferOut, src, snap, ct);
            // The lot moves the issue has just added are still only in the change tracker, so they
            // are read from Local. Negative QtyBase marks the amounts taken from each lot.
            foreach (var m in _db.StockLotMoves.Local.Where(m => m.SourceType == "stock_transfer"
                && m.SourceId == id && m.SourceLineId == line.Id && m.QtyBase < 0))
            {
                // A lot is looked for in the tracker first, then in the database, where it must
                // exist.
                var lot = _db.StockLots.Local.FirstOrDefault(x => x.Id == m.LotId)
                    ?? await _db.StockLots.AsNoTracking().SingleAsync(x => x.Id == m.LotId, ct);
                // The quantity is negated back to positive, so a take of -3 becomes 3 from that
                // lot.
                taken.Add(new LotTake(lot.Id, lot.ExpiryDate, lot.BatchNo, -m.QtyBase));
            }
            // The destination receives the taken lots' expiry and batch details, with
            // LotRest.NoDate as the lot-rest option.
            await _stock.ReceiveAsync(staff, to, product.Id, StockState.Sellable, line.BaseQty, line.Value, MovementType.TransferIn,
                src, snap, ct, LotPlan.Into(taken.Select(t => t.ToSpec()), LotRest.NoDate));
            move.Lines.Add(line);
        }
        // The payload's valueTotal wins; otherwise the total is the sum of line values.
        move.ValueTotal = Payload.Dec(p, "valueTotal", move.Lines.Sum(x => x.Value));
        _db.StockTransfers.Add(move);
    }
}
