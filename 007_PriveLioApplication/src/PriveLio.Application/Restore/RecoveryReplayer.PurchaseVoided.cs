/*
 * Replays four kinds of synced events into the local database during recovery: a voided purchase
 * bill, a supplier credit against a return, a new purchase order and a closed purchase order. Each
 * handler reads its fields from the JSON payload p. Each returns early when its document already
 * exists or is already in its target state, so replaying an event twice changes nothing. When a
 * record the event depends on is not here, it throws NotRecoveredException. Changes are made to
 * tracked entities through _db, and stock, journal and reversal work goes through helpers; nothing
 * here saves.
 */
using PriveLio.Application.Posting;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    /// <summary>
    /// A purchase bill voided on the old store PC: its stock goes back out,
    /// what it received comes off its order and its postings are reversed.
    /// </summary>
    private async Task PurchaseVoidedAsync(Actor owner, SyncEventDto e,
        JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        var receipt = await _db.PurchaseReceipts.Include(x => x.Lines)
                          .SingleOrDefaultAsync(x => x.Id == id, ct)
                      ?? throw new NotRecoveredException(
                          "The bill it voids is not on this PC.");
        // An already voided bill stops the replay here, so its stock, order and postings are not
        // reversed twice.
        if (receipt.Status == DocumentStatus.Voided) return;

        var actor = await ActorAsync(owner, e, p, ct, "voidedById", "voidedByName");
        var reason = Payload.StrOrNull(p, "reason") ?? "Voided on the old store PC";
        var date = Payload.DateOrNull(p, "voidedOn") ?? receipt.BusinessDate;
        var source = new MovementSource("purchase_void", id, null, date);

        // Reads the movements the original purchase wrote. They are only read, so they are not
        // tracked.
        var moves = await _db.InventoryMovements.AsNoTracking()
            .Where(m => m.SourceType == "purchase" && m.SourceId == id)
            .ToListAsync(ct);

        // GroupBy keeps one description per product, the first line's, so a product on several
        // lines does not throw a duplicate key error.
        var names = receipt.Lines.GroupBy(l => l.ProductId)
            .ToDictionary(g => g.Key, g => g.First().Description);

        // Only incoming movements are sent back out, in the order they happened with Id as
        // tie-break. Each issue reuses the movement's quantity, value, unit and lots, so stock
        // leaves at the cost it came in at. "?" names a product not on the bill's lines.
        foreach (var move in moves
                     .Where(m => m.QtyBase > 0)
                     .OrderBy(m => m.OccurredAtUtc).ThenBy(m => m.Id))
            await _stock.IssueValueAsync(actor, move.LocationId, move.ProductId,
                move.State, names.GetValueOrDefault(move.ProductId, "?"),
                move.QtyBase, move.Value,
                MovementType.PurchaseVoid,
                source with { LineId = move.SourceLineId },
                new UnitSnapshot(move.UnitCode, move.UnitQty, move.Factor),
                ct, await StockLots.OfMovementAsync(_db, move.Id, ct));

        // What the bill received comes back off the order it filled.
        if (receipt.PurchaseOrderId is { } orderId)
        {
            var order = await _db.PurchaseOrders.Include(o => o.Lines)
                .SingleOrDefaultAsync(o => o.Id == orderId, ct);
            // A missing order is skipped quietly instead of failing the replay.
            if (order is not null)
            {
                foreach (var line in receipt.Lines.Where(l => l.PurchaseOrderLineId is not null))
                {
                    var back = order.Lines.SingleOrDefault(
                        x => x.Id == line.PurchaseOrderLineId);
                    // A bill line whose order line is no longer on the order is skipped.
                    if (back is null) continue;
                    back.ReceivedBaseQty    -= line.BaseQty;
                    // Free quantity is stored in bill units, so it is scaled to base: 2 free cases
                    // at factor 12 take 24 off.
                    back.FreeReceivedBaseQty -= line.FreeQty * line.Factor;
                    back.BilledValue         -= line.Net;
                    // On a closed or cancelled order, the quantity taken off received is added to
                    // cancelled instead of being left open for receiving.
                    if (order.Status is PurchaseOrderStatus.Closed
                                     or PurchaseOrderStatus.Cancelled)
                        back.CancelledBaseQty += line.BaseQty;
                }

                // Status is recomputed only for received states. With nothing received on any line
                // it goes back to Open; with nothing outstanding it stays Received; otherwise
                // PartlyReceived. Open, Closed and Cancelled orders keep their status.
                if (order.Status is PurchaseOrderStatus.PartlyReceived
                                 or PurchaseOrderStatus.Received)
                    order.Status = order.Lines.All(x => x.ReceivedBaseQty == 0)
                        ? PurchaseOrderStatus.Open
                        : order.Lines.All(x => x.OutstandingBaseQty == 0)
                            ? PurchaseOrderStatus.Received : PurchaseOrderStatus.PartlyReceived;
                // The version is bumped even when no line matched.
                order.Version += 1;
            }
        }

        // Cash goes back through the till: the void's shift, else the shift
        // the bill came in on.
        var hadCash = Trade.PurchaseService.CashPaid(receipt) > 0;
        // A till is used only when cash was paid: the void's shift from the payload, falling back
        // to the shift the bill came in on.
        var drawer = hadCash
            ? await DrawerAsync(p, null, ct, "voidShiftId") ?? receipt.ShiftId
            : null;

        // The bill's current supplier is passed to the reversal only when the bill has recorded
        // supplier changes; otherwise null is passed.
        Guid? currentSupplier =
            await _db.PurchaseSupplierChanges.AnyAsync(c => c.ReceiptId == id, ct)
                ? receipt.SupplierId : null;

        // Reverses what was posted under the source "purchase" with this id, tagged purchase_void,
        // with tillReversal set.
        await ReverseAsync(actor, "purchase", id, "purchase_void",
            receipt.Number, reason, drawer, date, ct, tillReversal: true,
            supplierToLedger: currentSupplier);

        receipt.Status        = DocumentStatus.Voided;
        // The void time falls back to the event time when the payload has none.
        receipt.VoidedAtUtc   = Payload.TimeOrNull(p, "voidedAtUtc") ?? e.OccurredAtUtc;
        // An empty staff id is stored as null.
        receipt.VoidedBy      = actor.StaffId == Guid.Empty ? null : actor.StaffId;
        receipt.VoidedByName  = actor.StaffName;
        receipt.VoidReason    = reason;
        // This stays null when no cash was paid, since drawer is then null.
        receipt.VoidShiftId   = drawer;
    }

    /// <summary>
    /// Credit the supplier sent against a return; what is not credited may
    /// be written off.
    /// </summary>
    private async Task SupplierCreditAsync(Actor owner, SyncEventDto e,
        System.Text.Json.JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        // A credit note already here means this event was replayed before.
        if (await _db.SupplierCreditNotes.AnyAsync(x => x.Id == id, ct)) return;

        var returnId = Payload.Get<Guid>(p, "returnId");
        // The supplier comes from the return, not from the payload.
        var ret = await _db.SupplierReturns.AsNoTracking()
                      .SingleOrDefaultAsync(x => x.Id == returnId, ct)
                  ?? throw new NotRecoveredException(
                      "The return to the supplier it credits is not on this PC.");

        var actor = await ActorAsync(owner, e, p, ct);
        var note = new SupplierCreditNote
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId,
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            Number = Payload.Str(p, "number"),
            SupplierId = ret.SupplierId, SupplierName = ret.SupplierName,
            ReturnId = ret.Id,
            SupplierReference = Payload.StrOrNull(p, "supplierReference"),
            Amount = Payload.Dec(p, "amount"),
            WrittenOff = Payload.Dec(p, "writtenOff"),
            Notes = Payload.StrOrNull(p, "notes"),
            BusinessDate = Payload.Date(p, "businessDate"),
            PostedAtUtc = e.OccurredAtUtc, StaffId = actor.StaffId,
        };
        _db.SupplierCreditNotes.Add(note);

        // The credited amount debits 2000 and credits 1150 for the supplier; the written-off part
        // debits 5200 and credits 1150. With 80 credited and 20 written off, 1150 is credited 100
        // in all. When both are zero the draft is empty but is still posted.
        var d = new JournalDraft();
        if (note.Amount > 0)
        {
            d.Debit("2000", note.Amount, PartyType.Supplier, ret.SupplierId);
            d.Credit("1150", note.Amount, PartyType.Supplier, ret.SupplierId);
        }
        if (note.WrittenOff > 0)
        {
            d.Debit("5200", note.WrittenOff);
            d.Credit("1150", note.WrittenOff, PartyType.Supplier, ret.SupplierId);
        }
        // The description reads like "Credit from X for R-1 (ref)", with the bracket only when
        // there is a supplier reference.
        await _journal.PostAsync(actor, note.BusinessDate, "supplier_credit", id,
            note.Number, "Credit from " + ret.SupplierName + " for " + ret.Number
                         + (note.SupplierReference is null ? "" : " (" + note.SupplierReference + ")"),
            d, ct);
    }

    private async Task PurchaseOrderCreatedAsync(Actor owner, SyncEventDto e,
        System.Text.Json.JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        // An existing order id means this event was replayed before.
        if (await _db.PurchaseOrders.AnyAsync(x => x.Id == id, ct)) return;

        var supplierId = Payload.Get<Guid>(p, "supplierId");
        // The supplier is checked first, so the SingleAsync below is expected to find it.
        await RequireSupplierAsync(supplierId, ct);
        var supplier = await _db.Suppliers.AsNoTracking()
            .SingleAsync(s => s.Id == supplierId, ct);
        var actor = await ActorAsync(owner, e, p, ct);

        var order = new PurchaseOrder
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId,
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            Number = Payload.Str(p, "number"),
            SupplierId = supplierId, SupplierName = supplier.Name,
            OrderDate = Payload.Date(p, "orderDate"),
            ExpectedDate = Payload.DateOrNull(p, "expectedDate"),
            Notes = Payload.StrOrNull(p, "notes"),
            CreatedAtUtc = e.OccurredAtUtc, StaffId = actor.StaffId,
        };
        // Line numbers run from 1 in payload order and are not read from the payload.
        var lineNo = 0;
        foreach (var l in Payload.Each(p, "lines"))
        {
            var product = await ProductOfAsync(Payload.Get<Guid>(l, "productId"),
                "purchase order", ct);
            var unitId = Payload.GuidOrNull(l, "productUnitId");
            var unitCode = Payload.StrOrNull(l, "unitCode");
            // The unit is matched by id, then by code, else the product's base unit is used.
            var unit = product.Units.FirstOrDefault(u => u.Id == unitId)
                       ?? product.Units.FirstOrDefault(u => u.Code == unitCode)
                       ?? product.BaseUnit;
            // The factor falls back to the unit's factor. The ordered base quantity is taken from
            // the payload, not worked out from qty and factor.
            order.Lines.Add(new PurchaseOrderLine
            {
                Id = Payload.Id(l, "id"), OrderId = id, LineNo = ++lineNo,
                ProductId = product.Id, ProductUnitId = unit.Id,
                Sku = Payload.StrOrNull(l, "sku") ?? product.Sku,
                Description = Payload.StrOrNull(l, "description") ?? product.DisplayName,
                UnitCode = unit.Code,
                Factor = Payload.Dec(l, "factor", unit.FactorToBase),
                Qty = Payload.Dec(l, "qty"),
                OrderedBaseQty = Payload.Dec(l, "orderedBaseQty"),
                UnitCost = Payload.Dec(l, "unitCost"),
            });
        }
        // The order is added after its lines are built.
        _db.PurchaseOrders.Add(order);
    }

    private async Task PurchaseOrderClosedAsync(Actor owner, SyncEventDto e,
        System.Text.Json.JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        var order = await _db.PurchaseOrders.Include(o => o.Lines)
                        .SingleOrDefaultAsync(o => o.Id == id, ct)
                    ?? throw new NotRecoveredException(
                        "The purchase order it closes is not on this PC.");
        // Closing again does nothing once the order is closed or cancelled.
        if (order.Status is PurchaseOrderStatus.Closed or PurchaseOrderStatus.Cancelled)
            return;
        // Whatever is still outstanding on each line is moved into cancelled.
        foreach (var l in order.Lines)
            l.CancelledBaseQty += l.OutstandingBaseQty;
        // An order that received anything becomes Closed; one that received nothing becomes
        // Cancelled.
        order.Status = order.Lines.Any(l => l.ReceivedBaseQty > 0)
            ? PurchaseOrderStatus.Closed : PurchaseOrderStatus.Cancelled;
        order.CloseReason = Payload.StrOrNull(p, "closeReason");
        order.Version++;
        await Task.CompletedTask;
    }
}
