/*
 * Recreates a backed-up sale return once per return id. It first settles the bill it was made
 * against, if any, and its counter, shift, location and customer, each of which must already be on
 * this PC. Each line is added to the return and either added onto its original bill line or, for a
 * return without a bill, turned into a credit line for the fiscal queue. Stock lines are then
 * received back into stock. Refund, revenue, tax, cost and rounding go into one journal draft, the
 * fiscal return is queued, and the journal is posted last.
 */
using PriveLio.Contracts.V1;
using System.Text.Json;
using PriveLio.Application.Catalog;
using PriveLio.Application.Fiscal;
using PriveLio.Application.Posting;
using PriveLio.Application.Sync;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    /// <summary>Applies a backed-up sale return: the goods back into stock, the refund into the books.</summary>
    async Task SaleReturnAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        // The check is by the return's own id, so replaying the same event again adds nothing and
        // posts nothing.
        if (await _db.SaleReturns.AnyAsync(x => x.Id == id, ct)) return;   // already recovered
        var actor = await ActorAsync(owner, e, p, ct, "staffId", "staffName");
        var store = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var sid = Payload.GuidOrNull(p, "saleId");
        // The bill is loaded tracked, with its lines, because the returned quantities and total
        // are added onto it below. A saleId that names a bill not on this PC stops the recovery
        // instead of falling back to a return without a bill.
        var original = sid == null
            ? null
            : await _db.Sales.Include(s => s.Lines).SingleOrDefaultAsync(s => s.Id == sid, ct)
                ?? throw new NotRecoveredException("The bill it returns against is not on this PC.");
        var lines = Payload.Each(p, "lines").ToList();
        // The location is the first line that names one, else the original bill's location, else
        // the store's default.
        var locationId = lines.Select(l => Payload.GuidOrNull(l, "locationId")).FirstOrDefault(l => l.HasValue)
            ?? original?.LocationId
            ?? store.DefaultLocationId;
        // A return without a bill that names no counter cannot be placed and throws.
        var counterId = Payload.GuidOrNull(p, "counterId")
            ?? (original ?? throw new NotRecoveredException("It does not say which counter took it (a store PC before 5 Oct 2026 did not send that for a return without a bill).")).CounterId;
        // Without a shift in the payload, any open shift on that counter is taken. The query has
        // no ordering, so if two are open, either may be picked.
        var shiftId = Payload.GuidOrNull(p, "shiftId")
            ?? await _db.Shifts.AsNoTracking().Where(s => s.CounterId == counterId && s.Status == ShiftStatus.Open)
                .Select(s => (Guid?)s.Id).FirstOrDefaultAsync(ct)
            ?? throw new NotRecoveredException("It does not say which shift took it, and its counter has no shift open here.");
        // Ids from the payload are not otherwise checked, so both are confirmed here before
        // anything is written.
        if (!await _db.Shifts.AnyAsync(s => s.Id == shiftId, ct) || !await _db.Counters.AnyAsync(c => c.Id == counterId, ct))
            throw new NotRecoveredException("Its counter or shift is not on this PC.");
        var refundTender = Payload.Get<Tender>(p, "refundTender");
        var businessDate = Payload.Date(p, "businessDate");
        // Filled only for lines that have no original bill line, and sent with a return without a
        // bill.
        var creditLines = new List<PralInvoice.CreditLine>();
        var ret = new SaleReturn
        {
            Id = id,
            TenantId = owner.TenantId,
            BranchId = owner.BranchId,
            LocationId = locationId,
            CounterId = counterId,
            ShiftId = shiftId,
            SaleId = original?.Id,
            SaleNumber = original?.Number ?? string.Empty,
            CustomerId = Payload.GuidOrNull(p, "customerId") ?? original?.CustomerId,
            BusinessDate = businessDate,
            PostedAtUtc = e.OccurredAtUtc,
            Number = Payload.Str(p, "number"),
            RefundTender = refundTender,
            RefundMoneyAccountId = Payload.GuidOrNull(p, "refundMoneyAccountId"),
            RefundMoneyAccountName = Payload.StrOrNull(p, "refundMoneyAccountName"),
            RefundGateway = Payload.StrOrNull(p, "refundGateway"),
            RefundReference = Payload.StrOrNull(p, "refundReferenceAny") ?? Payload.StrOrNull(p, "refundReference"),
            Reason = Payload.StrOrNull(p, "reason") ?? "Returned on the old store PC",
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            StaffId = actor.StaffId,
            NetTotal = Payload.Dec(p, "netTotal", decimal.Zero),
            TaxTotal = Payload.Dec(p, "taxTotal", decimal.Zero),
            Rounding = Payload.Dec(p, "rounding", decimal.Zero),
            Total = Payload.Dec(p, "total", decimal.Zero),
            CostTotal = Payload.Dec(p, "costTotal", decimal.Zero),
        };
        // A customer taken from the payload or from the bill must exist here. This also lets the
        // name lookup further down use SingleAsync.
        if (ret.CustomerId is { } customerId && !await _db.Customers.AnyAsync(c => c.Id == customerId, ct))
            throw new NotRecoveredException("Its customer is not on this PC.");
        foreach (var l in lines)
        {
            var prod = await ProductOfAsync(Payload.Get<Guid>(l, "productId"), "return", ct);
            // A line that names a sale line must find it on the bill here. If the return has no
            // bill at all, the null-conditional yields null and this throws as well.
            var orig = Payload.GuidOrNull(l, "saleLineId") is { } lid
                ? original?.Lines.FirstOrDefault(ol => ol.Id == lid)
                    ?? throw new NotRecoveredException("A line it returns is not on the bill here.")
                : null;
            var baseQty = Payload.Dec(l, "baseQty", decimal.Zero);
            // The unit code comes from the payload, else the original line, else the base unit. A
            // code the product no longer has falls back to the base unit.
            var unitCode = Payload.StrOrNull(l, "unitCode") ?? orig?.UnitCode ?? prod.BaseUnit.Code;
            var un = prod.Units.FirstOrDefault(u => u.Code == unitCode) ?? prod.BaseUnit;
            // When unitQty is missing, it is derived as baseQty over the unit factor. For example,
            // 24 base units of a 12-unit pack give 2.
            var line = new SaleReturnLine
            {
                Id = Payload.Id(l, "id"),
                ReturnId = id,
                SaleLineId = orig?.Id,
                ProductId = prod.Id,
                Description = Payload.StrOrNull(l, "description") ?? orig?.Description ?? prod.DisplayName,
                UrduName = orig?.UrduName ?? (string.IsNullOrWhiteSpace(prod.UrduName) ? null : prod.UrduName.Trim()),
                UnitCode = un.Code,
                UnitQty = Payload.Dec(l, "unitQty", baseQty / un.FactorToBase),
                Factor = Payload.Dec(l, "factor", un.FactorToBase),
                BaseQty = baseQty,
                Net = Payload.Dec(l, "net", decimal.Zero),
                Tax = Payload.Dec(l, "tax", decimal.Zero),
                Cost = Payload.Dec(l, "cost", decimal.Zero),
                RestockState = Payload.Opt<StockState?>(l, "restockState") ?? StockState.Sellable,
                PriceReason = Payload.StrOrNull(l, "priceReason"),
            };
            ret.Lines.Add(line);
            // The returned figures accumulate on the bill line, so several returns against one
            // bill add up there.
            if (orig != null)
            {
                orig.ReturnedBaseQty += line.BaseQty;
                orig.ReturnedNet    += line.Net;
                orig.ReturnedTax    += line.Tax;
                orig.ReturnedCost   += line.Cost;
            }
            else
            {
                // The credit line carries the product's tax codes and rate, so the fiscal record
                // of a return without a bill stands on its own.
                creditLines.Add(new PralInvoice.CreditLine(prod.Sku, prod.DisplayName, un.Name, line.UnitQty, prod.PctCode, prod.TaxRate, prod.ThirdSchedule, line.Net, line.Tax));
            }
            // A non-stock line still counts in the returned figures above and in the credit lines.
            // It only skips the stock receipt.
            if (prod.Kind == ProductKind.NonStock) continue;     // nothing was sold to take back
            // Lots are looked up only when both the bill and its line are known, so goods go back
            // into the lots they were sold from. Otherwise no lot plan is passed.
            var lots = original != null && orig != null ? await StockLots.ReturnableAsync(_db, original.Id, orig.Id, ct) : null;
            await _stock.ReceiveAsync(actor, locationId, prod.Id, line.RestockState, line.BaseQty, line.Cost,
                MovementType.CustomerReturn, new MovementSource("sale_return", id, line.Id, businessDate, ret.Number),
                new UnitSnapshot(un.Code, line.UnitQty, un.FactorToBase), ct,
                lots == null ? null : LotPlan.Into(lots, LotRest.NoDate));
        }
        // The bill's returned total grows by this return's total, which may be negative.
        if (original != null) original.ReturnedTotal += ret.Total;
        var refundAccount = await AccountOfAsync(owner.TenantId, refundTender, ret.RefundMoneyAccountId, ct);
        // When a gateway is recorded and the total is positive, the whole refund goes to 1040
        // instead of the refund account.
        var gasRefund = ret.RefundGateway != null && ret.Total > 0 ? ret.Total : 0m;
        // Only a tender that is a customer account carries the customer as party. Only cash
        // carries the shift.
        var customerHasAnAccount = SystemAccounts.IsCustomerAccount(refundTender);
        var refundOwner = customerHasAnAccount ? PartyType.Customer : (PartyType?)null;
        var refundPartyId = customerHasAnAccount ? ret.CustomerId : null;
        var refundShiftId = refundTender == Tender.Cash ? (Guid?)ret.ShiftId : null;
        // Refund account credit is max(0, Total) minus the gateway part. A negative total instead
        // debits the refund account by its size. For example, Total 500 with a gateway credits
        // 1040 by 500 and the refund account by 0, while Total -20 debits the refund account by
        // 20. Positive rounding debits 5300 and negative rounding credits it.
        var refundJournal = new JournalDraft()
            .Debit("4100", ret.NetTotal)
            .Debit("2200", ret.TaxTotal)
            .Credit(refundAccount, Math.Max(0, ret.Total) - gasRefund, refundOwner, refundPartyId, refundShiftId, refundTender)
            .Credit("1040", gasRefund, null, null, null, refundTender)
            .Debit(refundAccount, Math.Max(0, -ret.Total), refundOwner, refundPartyId, refundShiftId, refundTender)
            .Debit("1200", ret.CostTotal).Credit("5000", ret.CostTotal)
            .Debit("5300", Math.Max(0, ret.Rounding)).Credit("5300", Math.Max(0, -ret.Rounding));
        _db.SaleReturns.Add(ret);
        // A return against a bill is queued with that bill. A return without a bill is queued with
        // its credit lines.
        if (original != null) await _fiscal.EnqueueReturnAsync(ret, original, ct);
        else
        {
            // With no customer, the name sent to the fiscal queue is an empty string.
            var customerName = ret.CustomerId is { } c
                ? await _db.Customers.AsNoTracking().Where(x => x.Id == c).Select(x => x.Name).SingleAsync(ct)
                : string.Empty;
            await _fiscal.EnqueueReturnWithoutBillAsync(ret, creditLines, customerName, ct);
        }
        await _journal.PostAsync(actor, businessDate, "sale_return", ret.Id, ret.Number,
            original == null ? $"Return without a bill: {ret.Reason}" : $"Return against {original.Number}: {ret.Reason}", refundJournal, ct);
    }
}
