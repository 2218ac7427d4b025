/*
 * Replays one recorded stock-adjustment event into the local database and does nothing if that
 * adjustment id already exists. It rebuilds the adjustment header and its lines from the JSON
 * payload, resolving the product, unit and location for each line. For each line it receives or
 * issues stock through the stock service according to the adjustment kind. Only after all lines
 * are moved is the adjustment added to the context. A journal entry is then posted for the kinds
 * that produce account lines.
 */
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    private async Task AdjustmentAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");

        // The existence check makes replay idempotent: replaying the same event again changes
        // neither stock nor the journal.
        if (await _db.StockAdjustments.AnyAsync(x => x.Id == id, ct)) return;

        var staff = await ActorAsync(owner, e, p, ct, "staffId", "staffName");

        // SingleAsync throws unless exactly one settings row exists, because the default location
        // must be unambiguous.
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var kind = Payload.Get<AdjustmentKind>(p, "kind");
        // The lines are materialised once, because they are scanned for a location and then
        // iterated again.
        var lines = Payload.Each(p, "lines").ToList();
        // The store that made the adjustment knew its own registered
        // location; the replayed shop adopts it. A count made before any
        // location was registered fell back to the default, which is what
        // this shop holds too.
        var locationId = lines.Select(l => Payload.GuidOrNull(l, "locationId")).FirstOrDefault(l => l is not null)
            ?? settings.DefaultLocationId;

        // The reason defaults to a fixed text, and the command id falls back to the event's id
        // when the payload has none.
        var adj = new StockAdjustment
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId,
            LocationId = locationId,
            Number = Payload.Str(p, "number"), Kind = kind,
            Reason = Payload.StrOrNull(p, "reason") ?? "Adjusted on the old store PC",
            BusinessDate = Payload.Date(p, "businessDate"),
            PostedAtUtc = e.OccurredAtUtc,
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            StaffId = staff.StaffId,
            CorrectsAdjustmentId = Payload.GuidOrNull(p, "correctsAdjustmentId"),
            CorrectsNumber = Payload.StrOrNull(p, "correctsNumber"),
        };

        var n = 0;
        foreach (var l in lines)
        {
            var product = await ProductOfAsync(Payload.Get<Guid>(l, "productId"), "stock adjustment", ct);
            var unitId = Payload.GuidOrNull(l, "productUnitId");
            var unitCode = Payload.StrOrNull(l, "unitCode");
            // The unit is matched by id first, then by code, and finally falls back to the
            // product's base unit.
            var unit = product.Units.FirstOrDefault(u => u.Id == unitId)
                ?? product.Units.FirstOrDefault(u => u.Code == unitCode)
                ?? product.BaseUnit;

            // Line numbers start at 1 in payload order. The factor uses the payload value when
            // present and the resolved unit's factor otherwise.
            var line = new StockAdjustmentLine
            {
                Id = Payload.Id(l, "id"), AdjustmentId = id, LineNo = ++n,
                ProductId = product.Id, ProductUnitId = unit.Id,
                Sku = product.Sku, Description = product.DisplayName, UnitCode = unit.Code,
                Factor = Payload.Dec(l, "factor", unit.FactorToBase),
                Qty = Payload.Dec(l, "qty"), BaseQty = Payload.Dec(l, "baseQty"),
                UnitCost = Payload.Dec(l, "unitCost"), Value = Payload.Dec(l, "value"),
                State = Payload.Opt<StockState?>(l, "state") ?? StockState.Sellable,
                ExpiryDate = Payload.DateOrNull(l, "expiryDate"), BatchNo = Payload.StrOrNull(l, "batchNo"),
                CorrectsLineId = Payload.GuidOrNull(l, "correctsLineId"),
                OpeningValue = Payload.Dec(l, "openingValue"),
            };

            var source = new MovementSource("stock_adjustment", id, line.Id, adj.BusinessDate, adj.Number);
            var each = new UnitSnapshot(unit.Code, line.Qty, unit.FactorToBase);
            // A lot spec is built only when the line has an expiry date or a batch number, and it
            // covers the whole base quantity.
            var dated = line.ExpiryDate is not null || line.BatchNo is not null
                ? new LotSpec(line.ExpiryDate, line.BatchNo, line.BaseQty) : null;

            switch (kind)
            {
                case AdjustmentKind.Opening:
                    // An opening balance is always received as sellable, whatever state the line
                    // records.
                    await _stock.ReceiveAsync(staff, locationId, product.Id, StockState.Sellable, line.BaseQty, line.Value,
                        MovementType.OpeningBalance, source, each, ct,
                        dated is null ? LotPlan.NoDate : LotPlan.Into([dated], LotRest.NoDate));
                    break;

                case AdjustmentKind.Increase:
                    // An increase keeps the line's own state; an undated increase uses the
                    // Earliest lot plan.
                    await _stock.ReceiveAsync(staff, locationId, product.Id, line.State, line.BaseQty, line.Value,
                        MovementType.Adjustment, source, each, ct,
                        dated is null ? LotPlan.Earliest : LotPlan.Into([dated], LotRest.NoDate));
                    break;

                case AdjustmentKind.Decrease:
                    // The payload's recorded lots are preferred when issuing, so the same lots are
                    // drawn as on the original store.
                    await _stock.IssueValueAsync(staff, locationId, product.Id, line.State, product.DisplayName,
                        line.BaseQty, line.Value, MovementType.Adjustment, source, each, ct,
                        prefer: LotsOf(l, "lots", "qty"));
                    break;

                case AdjustmentKind.OpeningCorrection:
                    await _stock.IssueValueAsync(staff, locationId, product.Id, StockState.Sellable, product.DisplayName,
                        line.BaseQty, line.Value, MovementType.OpeningCorrection, source, each, ct,
                        prefer: LotsOf(l, "lots", "qty"));
                    break;

                // Marking damaged moves stock between states: it issues the quantity and value
                // from sellable, then receives the same amounts as damaged into the same lots.
                case AdjustmentKind.MarkDamaged:
                {
                    var lots = LotsOf(l, "lots", "qty");
                    await _stock.IssueValueAsync(staff, locationId, product.Id, StockState.Sellable, product.DisplayName,
                        line.BaseQty, line.Value, MovementType.StateChange, source, each, ct,
                        prefer: lots);

                    await _stock.ReceiveAsync(staff, locationId, product.Id, StockState.Damaged, line.BaseQty, line.Value,
                        MovementType.StateChange, source, each, ct,
                        lots.Count > 0 ? LotPlan.Into(lots, LotRest.NoDate) : LotPlan.NoDate);
                    break;
                }
            }

            adj.Lines.Add(line);
        }

        // The payload total wins; if it is absent, the total is the sum of the line values.
        adj.ValueTotal = Payload.Dec(p, "valueTotal", adj.Lines.Sum(x => x.Value));
        _db.StockAdjustments.Add(adj);

        // Each kind maps to fixed debit and credit account codes, and an opening correction builds
        // its own draft. Any other kind, including MarkDamaged, gives an empty draft.
        var accounts = kind switch
        {
            AdjustmentKind.Opening => new JournalDraft().Debit("1200", adj.ValueTotal).Credit("3100", adj.ValueTotal),
            AdjustmentKind.Increase => new JournalDraft().Debit("1200", adj.ValueTotal).Credit("5100", adj.ValueTotal),
            AdjustmentKind.Decrease => new JournalDraft().Debit("5100", adj.ValueTotal).Credit("1200", adj.ValueTotal),
            AdjustmentKind.OpeningCorrection => StockAdjustmentService.CorrectionDraft(adj),
            _ => new JournalDraft(),                     // Replace moved value between two lots
        };

        // Nothing is posted for an empty draft. An opening correction's description names the
        // adjustment it corrects.
        if (accounts.Lines.Count > 0)
            await _journal.PostAsync(staff, adj.BusinessDate, "stock_adjustment", id, adj.Number,
                kind == AdjustmentKind.OpeningCorrection ? $"Opening stock correction of {adj.CorrectsNumber}: {adj.Reason}" : $"{kind}: {adj.Reason}", accounts, ct);
    }
}
