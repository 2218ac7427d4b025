/*
 * Replays a sale void onto this PC once: a sale that is already voided is left alone. Each stock
 * issue the sale made is received back with its own lots. Next, the sale's original journal entry
 * is reversed line for line, with cash lines moved to the void's shift. Last, the sale is marked
 * voided and the void is queued for fiscal reporting.
 */
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    private async Task SaleVoidedAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        // The sale is tracked, with its lines and payments, because its void fields are set at the
        // end.
        var sale = await _db.Sales.Include(s => s.Lines).Include(s => s.Payments)
                       .SingleOrDefaultAsync(s => s.Id == id, ct)
                   ?? throw new NotRecoveredException("The bill it voids is not on this PC.");
        if (sale.Status == DocumentStatus.Voided) return;

        var actor = await ActorAsync(owner, e, p, ct, "voidedBy", "voidedByName");
        var voidedAt = Payload.Time(p, "voidedAtUtc");
        var businessDate = sale.BusinessDate;
        var voidShiftId = Payload.GuidOrNull(p, "voidShiftId");
        // Cash handed back needs a drawer: fall back to the bill's own shift while it is still open.
        if (voidShiftId is null && sale.Payments.Any(x => x.Tender == Tender.Cash))
            voidShiftId = await _db.Shifts.AsNoTracking()
                .Where(s => s.Id == sale.ShiftId && s.Status == ShiftStatus.Open)
                .Select(s => (Guid?)s.Id)
                .SingleOrDefaultAsync(ct);

        var source = new MovementSource("sale_void", sale.Id, null, businessDate, null);
        // Only issues (negative QtyBase) are reversed, oldest first, by receiving the negated
        // quantity and value into the same lots. For example, an issue of -3 worth -150 comes back
        // as 3 worth 150.
        var movements = await _db.InventoryMovements.AsNoTracking()
            .Where(m => m.SourceType == "sale" && m.SourceId == sale.Id)
            .ToListAsync(ct);
        foreach (var m in movements.Where(m => m.QtyBase < 0m).OrderBy(m => m.OccurredAtUtc).ThenBy(m => m.Id))
            await _stock.ReceiveAsync(actor, m.LocationId, m.ProductId, m.State, -m.QtyBase, -m.Value,
                MovementType.SaleVoid, source with { LineId = m.SourceLineId },
                new UnitSnapshot(m.UnitCode, m.UnitQty, m.Factor), ct,
                LotPlan.Into(await StockLots.OfMovementAsync(_db, m.Id, ct), LotRest.NoDate));

        // Only the sale's own entry, not an earlier reversal, is reversed. It must exist here.
        var entry = await _db.JournalEntries.AsNoTracking().Include(x => x.Lines)
                        .SingleOrDefaultAsync(x => x.SourceType == "sale" && x.SourceId == sale.Id && x.ReversalOfId == null, ct)
                    ?? throw new NotRecoveredException($"The journal entry of {sale.Number} is not on this PC.");

        var draft = new JournalDraft();
        foreach (var l in entry.Lines.OrderBy(l => l.LineNo))
        {
            // Cash lines (1000) that had a shift move to the void's shift, which is null when none
            // was found. Every line swaps debit for credit.
            var shiftId = l.AccountCode == "1000" && l.ShiftId is not null ? voidShiftId : l.ShiftId;
            draft.Debit(l.AccountCode, l.Credit, l.PartyType, l.PartyId, shiftId, l.Tender)
                 .Credit(l.AccountCode, l.Debit, l.PartyType, l.PartyId, shiftId, l.Tender);
        }

        var reason = Payload.StrOrNull(p, "reason") ?? "Voided on the old store PC";
        // The reversal is dated on the sale's business date, not the void time.
        var reversal = await _journal.PostAsync(actor, businessDate, "sale_void", sale.Id, $"{sale.Number}-V",
            $"Void {sale.Number}: {reason}", draft, ct);
        reversal.ReversalOfId = entry.Id;

        sale.Status = DocumentStatus.Voided;
        sale.VoidedAtUtc = voidedAt;
        // An empty staff id is stored as no staff.
        sale.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
        sale.VoidedByName = actor.StaffName;
        sale.VoidReason = reason;
        sale.VoidShiftId = voidShiftId;
        await _fiscal.EnqueueVoidAsync(sale, voidedAt, ct);
    }
}
