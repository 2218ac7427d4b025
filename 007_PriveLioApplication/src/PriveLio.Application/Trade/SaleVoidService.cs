using PriveLio.Application.Payments;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// Voids the whole of a posted bill: everything on it is put back.
/// </summary>
/// <remarks>
/// <para>
/// <b>It is the bill.</b> A <see cref="DocumentStatus.Posted"/> bill becomes
/// <see cref="DocumentStatus.Voided"/>, stock is put back, the money is refunded and the
/// fiscal module is told of the void.
/// </para>
/// <para>
/// <b>Only today's bills, and only while nothing of one has come back.</b> A bill of an
/// earlier day, or one with returns against it, takes a return instead.
/// </para>
/// <para>
/// <b>The reversal is the original in mirror.</b> Stock goes back to the location it came
/// out of through <see cref="StockLedger.ReceiveAsync"/>, into the same lots the sale took,
/// so its cost is exactly what it was. The entry is the sale's posting reversed line for
/// line, booked today — which the rule above makes the bill's own day.
/// </para>
/// <para>
/// <b>The money leaves the same place it arrived.</b> Cash is refunded from the bill's own
/// shift while that is still open, otherwise from the open shift on the given counter.
/// Gateway payments are refunded in the gateway's merchant portal first, and that refund's
/// reference is entered here.
/// </para>
/// <para>
/// <b>The order comes back down with the bill.</b> Its delivered quantities come back off,
/// its reservation is re-taken for what is open again, and a completed order is reopened.
/// </para>
/// </remarks>
public sealed class SaleVoidService(
    IStoreDb db,
    UnitOfWork uow,
    CommandGuard guard,
    StockLedger stock,
    JournalPoster journal,
    Outbox outbox,
    Audit audit,
    SaleService sales,
    PriveLio.Application.Fiscal.FiscalService fiscal,
    PriveLio.Domain.Common.IClock clock)
{
    public const string SourceType = "sale_void";

    /// <summary>Voids the bill <paramref name="saleId"/>; returns it as <see cref="DocumentStatus.Voided"/>.</summary>
    public async Task<SaleDto> VoidAsync(Actor actor, Guid saleId, VoidSaleRequest r, CancellationToken ct)
    {
        actor.Require("sale.void");
        var hash = RequestHash.Of(new { saleId, r });
        var id = await uow.WriteAsync(async () =>
        {
            var existing = await guard.ExistingResultAsync(r.CommandId, "sale.void", hash, ct);
            if (existing is { } done) return done;

            if (string.IsNullOrWhiteSpace(r.Reason))
                throw new DomainException("sale.void_reason_required",
                    "Enter the reason for voiding the bill.", new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["reason"] = "Say why (wrong items, customer changed their mind…).",
                    });

            var sale = await db.Sales
                .Include(s => s.Lines)
                .Include(s => s.Payments)
                .SingleOrDefaultAsync(s => s.Id == saleId && s.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException(nameof(Sale), saleId);
            if (sale.Status is DocumentStatus.Voided)
                throw new DomainException("sale.already_voided", $"{sale.Number} is already voided.");

            var now = clock.UtcNow;
            var today = clock.BusinessDate(now);
            if (sale.BusinessDate != today)
                throw new DomainException("sale.void_too_late",
                    $"Only today's bills can be voided; {sale.Number} is of {sale.BusinessDate:dd-MM-yyyy}. Take a return instead.",
                    new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["businessDate"] = sale.BusinessDate,
                        ["today"] = today,
                    });
            if (sale.ReturnedTotal != 0 || sale.Lines.Any(l => l.ReturnedBaseQty > 0)
                || await db.SaleReturns.AnyAsync(x => x.SaleId == sale.Id, ct))
                throw new DomainException("sale.void_after_return",
                    $"Items from {sale.Number} were already returned. Return the remaining items instead of voiding the bill.");

            // Decide refund routing before touching the journal.
            var cash = sale.Payments.Where(p => p.Tender == Tender.Cash).Sum(p => p.Amount);
            Guid? refundShiftId = null;
            if (cash > 0)
            {
                var sourceShift = await db.Shifts.AsNoTracking()
                    .Where(s => s.Id == sale.ShiftId && s.Status == ShiftStatus.Open)
                    .Select(s => (Guid?)s.Id)
                    .SingleOrDefaultAsync(ct);
                if (sourceShift is null && r.CounterId is { } counterId)
                    sourceShift = await db.Shifts.AsNoTracking()
                        .Where(s => s.CounterId == counterId && s.BranchId == actor.BranchId && s.Status == ShiftStatus.Open)
                        .Select(s => (Guid?)s.Id)
                        .SingleOrDefaultAsync(ct);
                refundShiftId = sourceShift
                    ?? throw new DomainException("shift.not_open",
                        $"Rs {Money.Format(cash)} in cash goes back to the customer, but {sale.Number}'s shift is closed. Open a shift on this counter to pay it from its drawer.");
            }

            // Gateway payments are refunded in the gateway's portal; the void only records that refund's reference.
            var card = sale.Payments.Where(p => p.Tender == Tender.Card).ToList();
            var gatewayRefundRef = string.IsNullOrWhiteSpace(r.GatewayRefundReference) ? null : r.GatewayRefundReference.Trim();
            if (card.Count > 0 && (gatewayRefundRef is null || gatewayRefundRef.Length > PaymentIntent.ProviderReferenceMaxLength))
                throw new DomainException("sale.void_gateway_refund_reference",
                    $"Rs {Money.Format(card.Sum(p => p.Amount))} of {sale.Number} was paid through {GatewayProviders.Name(card[0].GatewayProvider!)}. "
                    + "Refund it in the gateway's merchant portal (PriveLio does not send refunds), then enter that refund's reference.",
                    new Dictionary<string, object>(StringComparer.Ordinal)
                    {
                        ["gatewayRefundReference"] = $"Enter the refund's reference (up to {PaymentIntent.ProviderReferenceMaxLength} characters).",
                    });

            // Stock goes back into the same lots the sale took it from.
            var source = new MovementSource(SourceType, sale.Id, null, today);
            var movements = await db.InventoryMovements.AsNoTracking()
                .Where(m => m.SourceType == "sale" && m.SourceId == sale.Id)
                .ToListAsync(ct);
            foreach (var t in movements.Where(m => m.QtyBase < 0).OrderBy(m => m.OccurredAtUtc).ThenBy(m => m.Id))
            {
                var lots = await StockLots.OfMovementAsync(db, t.Id, ct);
                await stock.ReceiveAsync(actor, t.LocationId, t.ProductId, state: t.State,
                    qtyBase: -t.QtyBase, value: -t.Value,
                    type: MovementType.SaleVoid, source with { LineId = t.SourceLineId },
                    unit: new UnitSnapshot(t.UnitCode, t.UnitQty, t.Factor), ct: ct,
                    lots: LotPlan.Into(lots, LotRest.NoDate));
            }

            // The reversal is the original entry mirrored line for line; cash lines move to
            // the shift the cash is refunded from.
            var original = await db.JournalEntries.AsNoTracking()
                .Include(e => e.Lines)
                .SingleOrDefaultAsync(e => e.SourceType == "sale" && e.SourceId == sale.Id && e.ReversalOfId == null, ct)
                ?? throw new DomainException("sale.void_no_entry", $"The journal entry of {sale.Number} is missing, so it cannot be reversed.");
            var reversal = new JournalDraft();
            foreach (var line in original.Lines.OrderBy(l => l.LineNo))
            {
                var shift = line.AccountCode == SystemAccounts.Cash && line.ShiftId is not null ? refundShiftId : line.ShiftId;
                reversal.Debit(line.AccountCode, line.Credit, line.PartyType, line.PartyId, shift, line.Tender)
                        .Credit(line.AccountCode, line.Debit, line.PartyType, line.PartyId, shift, line.Tender);
            }
            var reason = r.Reason.Trim();
            var posted = await journal.PostAsync(actor, today, SourceType, sale.Id, $"{sale.Number}-V",
                 $"Void {sale.Number}: {reason}", reversal, ct);
            posted.ReversalOfId = original.Id;

            // The order comes back down with the bill: its delivered quantities come back off,
            // its reservation is re-taken for what is open again, and a completed order is reopened.
            if (sale.OrderId is { } orderId)
            {
                var order = await db.CustomerOrders.Include(o => o.Lines)
                    .SingleOrDefaultAsync(o => o.Id == orderId, ct);
                if (order is not null)
                {
                    foreach (var line in sale.Lines.Where(l => l.OrderLineId is not null))
                    {
                        var back = order.Lines.SingleOrDefault(x => x.Id == line.OrderLineId);
                        if (back is null) continue;
                        back.DeliveredBaseQty -= line.BaseQty;
                        back.ReservedBaseQty = Math.Min(back.OpenBaseQty, back.ReservedBaseQty + line.BaseQty);
                    }
                    if (order.Status == OrderStatus.Completed && order.Lines.Any(l => l.OpenBaseQty > 0))
                        order.Status = OrderStatus.Open;
                    order.Version++;
                    await outbox.AddAsync(actor, "customer_order.updated", "customer_order", order.Id,
                        OrderService.EventPayload(order, await OrderService.TaxRatesAsync(db, [order], ct)), ct, aggregateVersion: order.Version);
                }
            }

            sale.Status = DocumentStatus.Voided;
            sale.VoidedAtUtc = now;
            sale.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
            sale.VoidedByName = actor.StaffName;
            sale.VoidReason = reason;
            sale.VoidShiftId = refundShiftId;  // the shift the cash is refunded from
            // Card refunds were made outside PriveLio; record them against the bill.
            foreach (var group in card.GroupBy(p => p.Tender))
                await PaymentIntentService.RecordRefundAsync(db, actor, sale.Id, group.Key,
                    group.Sum(p => p.Amount), gatewayRefundRef,
                    $"Void of {sale.Number}: refunded outside PriveLio", now, ct);

            await fiscal.EnqueueVoidAsync(sale, now, ct);
            audit.Record(actor, actor.TenantId, "sale.void", "sale", sale.Id,
                new { status = "posted" },
                new { status = "voided", sale.Number, sale.Total, amount = cash, journalNumber = posted.Number, gatewayRefundReference = gatewayRefundRef }, reason);

            var place = await StockPlaces.NameAsync(db, sale.LocationId, ct);
            await outbox.AddAsync(actor, "sale.voided", "sale", sale.Id, new
            {
                sale.Id, sale.Number, sale.BusinessDate, voidedAt = now, reason, total = sale.Total, sale.Rounding, sale.PosFee,
                refund = cash, gatewayRefundReference = gatewayRefundRef,
                lines = sale.Lines.Select(l => new
                {
                    lineId = l.Id, productId = l.ProductId, qty = l.BaseQty, net = l.Net, tax = l.Tax,
                    restockedCost = l.Cost, locationId = sale.LocationId, place,
                }),
                voidedBy = sale.VoidedBy, voidedByName = sale.VoidedByName,
                shiftId = sale.VoidShiftId, commandId = r.CommandId,
            }, ct, aggregateVersion: 2);
            guard.Record(actor, r.CommandId, "sale.void", hash, "sale", sale.Id);
            return sale.Id;
        }, ct);
        await fiscal.ReportAfterPostingAsync(id, null, true);
        return await sales.PostedAsync(actor, id, ct);
    }
}
