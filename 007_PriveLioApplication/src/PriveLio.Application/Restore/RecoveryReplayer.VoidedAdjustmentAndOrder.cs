/*
 * Holds two replays and a payload helper. Voiding a stock adjustment undoes each movement the
 * adjustment wrote, in the opposite direction and on the same lots, reverses its journal at the
 * adjustment's business date, and marks it voided. Replaying a customer order creates or updates
 * the order and its lines from the payload, guarded by the aggregate version so an older event
 * cannot overwrite newer state. Str reads a payload property as text whether it arrives as a JSON
 * string or a number.
 */
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    /// <summary>
    /// A voided adjustment. Each movement written at post is reversed on its own lots, the
    /// journal is reversed, and the adjustment is voided at the event's own clock. An adjustment
    /// already void writes nothing.
    /// </summary>
    private async Task AdjustmentVoidedAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        var adj = await _db.StockAdjustments.Include(a => a.Lines).SingleOrDefaultAsync(a => a.Id == id, ct)
            ?? throw new NotRecoveredException("The adjustment it voids is not on this PC.");
        // An adjustment that is already voided writes nothing, so a repeated void event adds
        // nothing.
        if (adj.Status == DocumentStatus.Voided)
            return;
        var actor = await ActorAsync(owner, e, p, ct, "voidedById", "voidedByName");
        var reason = Payload.StrOrNull(p, "reason") ?? "Voided on the old store PC";
        // The void is dated at the adjustment's own business date, not at a date from the void
        // payload.
        var date = adj.BusinessDate;

        var source = new MovementSource("stock_adjustment_void", id, null, date);
        // Every movement the adjustment posted, in or out, is loaded; it is read without tracking
        // because only its figures are needed.
        var moves = await _db.InventoryMovements.AsNoTracking()
            .Where(m => m.SourceType == "stock_adjustment" && m.SourceId == id)
            .ToListAsync(ct);
        // Product names come from the first adjustment line per product; a movement whose product
        // has no line is named "?".
        var names = adj.Lines.GroupBy(l => l.ProductId).ToDictionary(g => g.Key, g => g.First().Description);
        // Ordering by QtyBase < 0 puts false first, so stock the adjustment added is issued back
        // out before stock it removed is received back. Ties are ordered by time, then id, for a
        // fixed sequence.
        foreach (var m in moves.OrderBy(m => m.QtyBase < 0)
            .ThenBy(m => m.OccurredAtUtc).ThenBy(m => m.Id))
        {
            var unit = new UnitSnapshot(m.UnitCode, m.UnitQty, m.Factor);
            var lots = await StockLots.OfMovementAsync(_db, m.Id, ct);
            // A positive movement is taken back out preferring the lots it went into; a negative
            // one is received back into its own lots, with any rest placed in the no-date lot.
            if (m.QtyBase > 0)
                await _stock.IssueValueAsync(actor, m.LocationId, m.ProductId, m.State,
                    names.GetValueOrDefault(m.ProductId, "?"), m.QtyBase, m.Value,
                    MovementType.AdjustmentVoid, source with { LineId = m.SourceLineId }, unit, ct, prefer: lots);
            else
                await _stock.ReceiveAsync(actor, m.LocationId, m.ProductId, m.State, -m.QtyBase, -m.Value,
                    MovementType.AdjustmentVoid, source with { LineId = m.SourceLineId }, unit, ct,
                    lots: LotPlan.Into(lots, LotRest.NoDate));
        }
        // Reverses the adjustment's entry under the "stock_adjustment_void" source type, dated at
        // the adjustment's business date.
        await ReverseAsync(actor, "stock_adjustment", id, "stock_adjustment_void", adj.Number, reason, null, date, ct, true);
        adj.Status = DocumentStatus.Voided;
        // Void time comes from the payload, else from the event; an empty staff id is stored as no
        // staff.
        adj.VoidedAtUtc = Payload.TimeOrNull(p, "voidedAtUtc") ?? e.OccurredAtUtc;
        adj.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
        adj.VoidedByName = actor.StaffName;
        adj.VoidReason = reason;
    }

    private async Task CustomerOrderAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        var order = await _db.CustomerOrders.Include(o => o.Lines).SingleOrDefaultAsync(o => o.Id == id, ct);
        // Version guard: an order already at or past this event's aggregate version is left alone.
        // Example: with stored version 5, an event at version 4 or 5 returns, and an event at 6
        // proceeds.
        if (order is not null && order.Version >= e.AggregateVersion)
            return;
        var customerId = Payload.Get<Guid>(p, "customerId");
        // The customer is checked before anything is created, so an order with a missing customer
        // is refused without adding a row.
        if (!await _db.Customers.AnyAsync(c => c.Id == customerId, ct))
            throw new NotRecoveredException("Its customer is not on this PC.");
        var actor = await ActorAsync(owner, e, p, ct, "staffId", "staffName");
        if (order is null)
        {
            // These header fields are set only when the order is first created; later events
            // update status, reservation and lines but not these.
            order = new CustomerOrder
            {
                Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId,
                Number = Payload.Str(p, "number"), CustomerId = customerId,
                CustomerName = Payload.StrOrNull(p, "customerName") ?? string.Empty,
                CreatedAtUtc = Payload.TimeOrNull(p, "createdAtUtc") ?? e.OccurredAtUtc,
                CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId, StaffId = actor.StaffId,
                PricesIncludeTax = Payload.Bool(p, "pricesIncludeTax", false),
            };
            _db.CustomerOrders.Add(order);
        }
        // A missing status keeps the current one, while a missing reserveUntil clears the
        // reservation date.
        order.Status = Payload.Opt<OrderStatus?>(p, "status") ?? order.Status;
        order.ReserveUntil = Payload.DateOrNull(p, "reserveUntil");
        // Math.Max keeps the stored version from ever going down.
        order.Version = Math.Max(order.Version, e.AggregateVersion);

        var lineNo = 0;
        foreach (var l in Payload.Each(p, "lines"))
        {
            var lineId = Payload.Id(l, "id");
            // Existing lines are matched by id. Their product, unit and price were fixed when
            // first seen, and only the number and quantities below change.
            var line = order.Lines.FirstOrDefault(x => x.Id == lineId);
            if (line is null)
            {
                var product = await ProductOfAsync(Payload.Get<Guid>(l, "productId"), "order", ct);
                var unitId = Payload.GuidOrNull(l, "productUnitId");
                var unitCode = Payload.StrOrNull(l, "unitCode");
                // The unit is the one with the payload's id, else the one with the exact code,
                // else the base unit.
                var unit = product.Units.FirstOrDefault(u => u.Id == unitId)
                           ?? product.Units.FirstOrDefault(u => u.Code == unitCode)
                           ?? product.BaseUnit;
                line = new CustomerOrderLine
                {
                    Id = lineId, OrderId = id, ProductId = product.Id, ProductUnitId = unit.Id,
                    Sku = Payload.StrOrNull(l, "sku") ?? product.Sku,
                    Description = Payload.StrOrNull(l, "description") ?? product.DisplayName,
                    UrduName = string.IsNullOrWhiteSpace(product.UrduName) ? null : product.UrduName.Trim(),
                    UnitCode = unit.Code, Factor = Payload.Dec(l, "factor", unit.FactorToBase),
                    UnitPrice = Payload.Dec(l, "unitPrice"),
                    DiscountPercent = Payload.DecOrNull(l, "discountPercent"),
                };
                order.Lines.Add(line);
            }
            // Line numbers follow payload order on every replay, and lines absent from the payload
            // stay on the order untouched.
            line.LineNo = ++lineNo;
            // All four quantities are in base units and are overwritten from the payload on each
            // replay; a missing value becomes whatever Payload.Dec returns without a default.
            line.OrderedBaseQty = Payload.Dec(l, "orderedBaseQty");
            line.ReservedBaseQty = Payload.Dec(l, "reservedBaseQty");
            line.DeliveredBaseQty = Payload.Dec(l, "deliveredBaseQty");
            line.CancelledBaseQty = Payload.Dec(l, "cancelledBaseQty");
        }
    }

    /// <summary>
    /// A string comes back as is and a number as its raw JSON text, so 12.50 stays "12.50"; a
    /// missing property or any other value kind gives null.
    /// </summary>
    internal static string? Str(System.Text.Json.JsonElement p, string name) => p.TryGetProperty(name, out var v)
        ? v.ValueKind switch { JsonValueKind.String => v.GetString(), JsonValueKind.Number => v.GetRawText(), _ => null }
        : null;
}
