using PriveLio.Contracts.V1;
using PriveLio.Application.Catalog;
using PriveLio.Application.Posting;
using PriveLio.Application.Trade;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace PriveLio.Application.Restore;

/// <summary>
/// Replays recorded business documents onto this PC. A document that is
/// already here, by its own id, is skipped.
/// </summary>
public sealed partial class RecoveryReplayer
{
    async Task PurchaseAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        if (await _db.PurchaseReceipts.AnyAsync(x => x.Id == id, ct)) return;

        var supplierId = Payload.Get<Guid>(p, "supplierId");
        await RequireSupplierAsync(supplierId, ct);
        var supplier = await _db.Suppliers.AsNoTracking().SingleAsync(s => s.Id == supplierId, ct);

        var actor = await ActorAsync(owner, e, p, ct);
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);

        var lines = Payload.Each(p, "lines").ToList();
        var location = lines.Select(l => Payload.GuidOrNull(l, "locationId"))
                            .FirstOrDefault(l => l.HasValue) ?? settings.DefaultLocationId;

        var date = Payload.Date(p, "businessDate");
        var receipt = new PurchaseReceipt
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId, LocationId = location,
            Number = Payload.Str(p, "number"),
            SupplierId = supplierId, SupplierName = supplier.Name,
            SupplierInvoiceNo = Payload.StrOrNull(p, "supplierInvoiceNo"),
            SupplierInvoiceDate = Payload.DateOrNull(p, "supplierInvoiceDate"),
            BusinessDate = date, PostedAtUtc = e.OccurredAtUtc,
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            StaffId = actor.StaffId,
            Total = Payload.Dec(p, "total"),
            ChargesTotal = Payload.Dec(p, "chargesTotal"),
            ChargesOnBill = Payload.Dec(p, "chargesOnBill"),
            ChargesPaidCash = Payload.Dec(p, "chargesPaidCash"),
            ChargesMethod = Payload.StrOrNull(p, "chargesMethod"),
            PaidAmount = Payload.Dec(p, "paidAmount"),
            PaidWith = Payload.Opt<Tender?>(p, "paidWith"),
            PaidMoneyAccountId = Payload.GuidOrNull(p, "paidMoneyAccountId"),
            PaidMoneyAccountName = Payload.StrOrNull(p, "paidMoneyAccountName"),
            ShiftId = Payload.GuidOrNull(p, "shiftId"),
        };
        if (receipt.ShiftId is { } shift
            && !await _db.Shifts.AnyAsync(s => s.Id == shift, ct))
            throw new NotRecoveredException("The shift whose drawer paid for it is not on this PC.");

        // The order it was received against, when there was one.
        var orderJson = p.TryGetProperty("purchaseOrder", out var o) && o.ValueKind == JsonValueKind.Object
            ? o : (JsonElement?)null;
        PurchaseOrder? order = null;
        if (orderJson is { } ojson)
        {
            Guid orderId = Payload.Id(ojson, "id");
            order = await _db.PurchaseOrders.Include(o => o.Lines)
                .SingleOrDefaultAsync(o => o.Id == orderId, ct)
                ?? throw new NotRecoveredException("The purchase order it was received against is not on this PC.");
            receipt.PurchaseOrderId = order.Id;
        }

        var n = 0;
        foreach (var l in lines)
        {
            var product = await ProductOfAsync(Payload.Get<Guid>(l, "productId"), "purchase", ct);
            string? unitCode = Payload.StrOrNull(l, "unitCode");
            Guid? productUnitId = Payload.GuidOrNull(l, "productUnitId");
            var unit = product.Units.FirstOrDefault(u => u.Id == productUnitId)
                    ?? product.Units.FirstOrDefault(u => u.Code == unitCode)
                    ?? product.BaseUnit;
            // A document that recorded no gross is charged its quantity times
            // its unit cost, rounded to money.
            decimal qty = Payload.Dec(l, "qty"),
                gross = Payload.Has(l, "gross") ? Payload.Dec(l, "gross") : Money.Round(qty * Payload.Dec(l, "unitCost"));
            var line = new PurchaseReceiptLine
            {
                Id = Payload.Id(l, "id"), ReceiptId = receipt.Id, LineNo = ++n,
                ProductId = product.Id, ProductUnitId = unit.Id,
                Sku = product.Sku, Description = product.DisplayName,
                UnitCode = unit.Code, UnitName = unit.Name,
                Factor = Payload.Dec(l, "factor", unit.FactorToBase),
                Qty = qty, FreeQty = Payload.Dec(l, "freeQty"),
                BaseQty = Payload.Dec(l, "baseQty"),
                UnitCost = Payload.Dec(l, "unitCost"),
                Gross = gross,
                Discount = Payload.Has(l, "discount") ? Payload.Dec(l, "discount") : gross - Payload.Dec(l, "net"),
                Net = Payload.Dec(l, "net"),
                LandedCost = Payload.Dec(l, "landedCost"),
                PurchaseOrderLineId = Payload.GuidOrNull(l, "purchaseOrderLineId"),
                ExpiryDate = Payload.DateOrNull(l, "expiryDate"),
                BatchNo = Payload.StrOrNull(l, "batchNo"),
            };
            receipt.Lines.Add(line);

            if (order is not null && line.PurchaseOrderLineId is { } orderLineId
                && order.Lines.FirstOrDefault(o => o.Id == orderLineId) is { } orderLine)
                // The order line takes the base quantity received, the free
                // units in base units, and the net cost they went in at.
                PurchaseOrderService.Receive(order, orderLine, line.BaseQty,
                    line.FreeQty * line.Factor, line.Net, product.DisplayName);

            // A line may receive into several lots. A document that recorded
            // none has one lot from the line's own expiry and batch, if any.
            var lots = RecoveryReplayer.LotsOf(l, "lots", "qty");
            var plan = lots.Count > 0
                ? LotPlan.Into(lots, LotRest.NoDate)
                : (line.ExpiryDate is not null || line.BatchNo is not null
                    ? LotPlan.Into([new LotSpec(line.ExpiryDate, line.BatchNo, line.BaseQty)], LotRest.NoDate)
                    : LotPlan.NoDate);
            await _stock.ReceiveAsync(actor, location, product.Id, StockState.Sellable,
                line.BaseQty, line.Net + line.LandedCost, MovementType.PurchaseReceipt,
                new MovementSource("purchase", receipt.Id, line.Id, date, receipt.Number),
                new UnitSnapshot(unit.Code, line.Qty + line.FreeQty, unit.FactorToBase), ct, plan);
        }

        // The gross and discount totals are taken from the packet when it
        // carries them, and summed from the lines otherwise.
        receipt.GrossTotal = Payload.Has(p, "grossTotal") ? Payload.Dec(p, "grossTotal") : receipt.Lines.Sum(x => x.Gross);
        receipt.DiscountTotal = Payload.Has(p, "discountTotal") ? Payload.Dec(p, "discountTotal") : receipt.Lines.Sum(x => x.Discount);

        // Inventory takes the lines' net plus the charges.
        var net = receipt.Lines.Sum(x => x.Net);
        // Inventory against what is owed to the supplier; what was paid at
        // once comes off the payable, out of the cheque float or the paying
        // account. Built now so the charges below can join it.
        var postingDraft = new JournalDraft()
            .Debit("1200", net + receipt.ChargesTotal)
            .Credit("2000", receipt.Total, PartyType.Supplier, supplierId);
        if (receipt.PaidAmount > 0 && receipt.PaidWith is { } paidWith)
        {
            postingDraft.Debit("2000", receipt.PaidAmount, PartyType.Supplier, supplierId);
            if (paidWith == Tender.Advance)
                postingDraft.Credit("1160", receipt.PaidAmount, PartyType.Supplier, supplierId);
            else
                postingDraft.Credit(await AccountOfAsync(owner.TenantId, paidWith, receipt.PaidMoneyAccountId, ct),
                    receipt.PaidAmount, shiftId: paidWith == Tender.Cash ? receipt.ShiftId : null, tender: paidWith);
        }

        var chargeNo = 0;
        foreach (var c in Payload.Each(p, "charges"))
        {
            var charge = new PurchaseCharge
            {
                Id = Ids.New(), ReceiptId = receipt.Id, LineNo = ++chargeNo,
                Kind = Payload.StrOrNull(c, "kind") ?? "other",
                Description = Payload.StrOrNull(c, "description"),
                Amount = Payload.Dec(c, "amount"),
                OnSupplierBill = Payload.Bool(c, "onSupplierBill"),
                Tender = Payload.Opt<Tender?>(c, "tender"),
                MoneyAccountId = Payload.GuidOrNull(c, "moneyAccountId"),
                MoneyAccountName = Payload.StrOrNull(c, "moneyAccountName"),
                ShiftId = Payload.GuidOrNull(c, "shiftId"),
            };
            if (!charge.OnSupplierBill && charge.Tender is { } chargeTender)
            {
                // A charge paid at once goes out of the account or drawer it
                // recorded, on the same journal as the bill.
                charge.ShiftId ??= chargeTender == Tender.Cash ? receipt.ShiftId : null;
                postingDraft.Credit(await AccountOfAsync(owner.TenantId, chargeTender, charge.MoneyAccountId, ct),
                    charge.Amount, shiftId: chargeTender == Tender.Cash ? charge.ShiftId : null, tender: chargeTender);
            }
            receipt.Charges.Add(charge);
        }

        _db.PurchaseReceipts.Add(receipt);
        // Posts the journal built above: stock into inventory, the bill to
        // accounts payable, and whatever was paid at once out of its account
        // or drawer.
        await _journal.PostAsync(actor, receipt.BusinessDate, "purchase", receipt.Id,
            receipt.Number, $"Purchase from {supplier.Name}", postingDraft, ct);
    }
}
