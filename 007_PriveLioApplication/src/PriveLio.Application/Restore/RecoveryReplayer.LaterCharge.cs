/*
 * Replays a purchase later-charge, meaning costs added to a purchase receipt after it was
 * received. The handler skips ids it already has and loads the receipt with its lines, read only.
 * It copies the receipt's number and supplier onto a new charge header and builds the charge
 * items, choosing each item's posting account. It then builds the lines the charge was shared over
 * and revalues stock for each of their moves. Last, it posts one journal entry. The stock moves
 * are tagged "purchase_later_charge" with the charge id, which is how LaterChargeVoidedAsync finds
 * them again.
 */
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    private async Task LaterChargeAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        // Re-applying a charge that is already stored does nothing.
        if (await _db.PurchaseLaterCharges.AnyAsync(x => x.Id == id, ct)) return;
        var receiptId = Payload.Get<Guid>(p, "receiptId");
        // The receipt is loaded untracked because it is only read. Its Lines must be included,
        // since each shared line is matched against them below.
        var receipt = await _db.PurchaseReceipts.AsNoTracking().Include(r => r.Lines)
            .SingleOrDefaultAsync(r => r.Id == receiptId, ct)
            ?? throw new NotRecoveredException("The purchase it was added to is not on this PC.");
        // Called without staff key names, unlike the other handlers here.
        var actor = await ActorAsync(owner, e, p, ct);
        // One business date serves the header, every stock revaluation and the journal entry.
        var date = Payload.Date(p, "businessDate");
        // The totals (Total, OnSupplierBill, PaidCash, ToStock, ToCostOfSales) are taken from the
        // payload as sent, not recomputed from the items or lines. Method defaults to "value".
        var charge = new PurchaseLaterCharge
        {
            Id = id,
            TenantId = owner.TenantId,
            BranchId = owner.BranchId,
            Number = Payload.Str(p, "number"),
            ReceiptId = receipt.Id,
            ReceiptNumber = receipt.Number,
            SupplierId = receipt.SupplierId,
            SupplierName = receipt.SupplierName,
            BusinessDate = date,
            PostedAtUtc = e.OccurredAtUtc,
            Total = Payload.Dec(p, "total"),
            OnSupplierBill = Payload.Dec(p, "onSupplierBill"),
            PaidCash = Payload.Dec(p, "paidCash"),
            Method = Payload.StrOrNull(p, "method") ?? "value",
            ToStock = Payload.Dec(p, "toStock"),
            ToCostOfSales = Payload.Dec(p, "toCostOfSales"),
            Reference = Payload.StrOrNull(p, "reference"),
            Notes = Payload.StrOrNull(p, "notes"),
            ShiftId = Payload.GuidOrNull(p, "shiftId"),
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            StaffId = actor.StaffId,
            StaffName = actor.StaffName,
        };
        // Items are numbered 1, 2, 3… in payload order.
        var line = 0;
        foreach (var c in Payload.Each(p, "charges"))
        {
            // A missing tender gives null. Null then sends the item to account "2000" below and
            // leaves its shift empty.
            var tender = Payload.Opt<Tender?>(c, "tender");
            var item = new PurchaseLaterChargeItem
            {
                Id = Ids.New(),
                ChargeId = id,
                LineNo = ++line,
                Kind = Payload.StrOrNull(c, "kind") ?? "other",
                Description = Payload.StrOrNull(c, "description"),
                Amount = Payload.Dec(c, "amount"),
                OnSupplierBill = Payload.Bool(c, "onSupplierBill"),
                Tender = tender,
                MoneyAccountId = Payload.GuidOrNull(c, "moneyAccountId"),
                MoneyAccountName = Payload.StrOrNull(c, "moneyAccountName"),
                ShiftId = Payload.GuidOrNull(c, "shiftId") ??
                    (tender == Tender.Cash ? charge.ShiftId : null),
            };
            // An explicit accountCode is used as given. Otherwise an on-bill or tenderless item
            // goes to "2000", and any other item resolves through AccountOfAsync. For example, a
            // cash item that is not on the bill and has no code gets the account AccountOfAsync
            // returns for Cash.
            item.AccountCode = Payload.StrOrNull(c, "accountCode") ??
                (item.OnSupplierBill || tender is null
                    ? "2000"
                    : await AccountOfAsync(owner.TenantId, tender.Value, item.MoneyAccountId, ct));
            charge.Items.Add(item);
        }

        // Shared lines get their own 1-based counter, separate from the items.
        var n = 0;
        foreach (var l in Payload.Each(p, "lines"))
        {
            var receiptLineId = Payload.Get<Guid>(l, "receiptLineId");
            // Every shared line must match a line of the stored receipt, or the whole event fails.
            // The product comes from that receipt line, not from the payload.
            var got = receipt.Lines.FirstOrDefault(x => x.Id == receiptLineId)
                ?? throw new NotRecoveredException("A line it was shared over is not on the purchase here.");
            var shared = new PurchaseLaterChargeLine
            {
                Id = Payload.GuidOrNull(l, "id") ?? Ids.New(),
                ChargeId = id,
                LineNo = ++n,
                ReceiptLineId = receiptLineId,
                ProductId = got.ProductId,
                Description = Payload.StrOrNull(l, "description") ?? got.Description,
                BaseUnitCode = Payload.StrOrNull(l, "baseUnitCode") ?? got.UnitCode,
                ReceivedBaseQty = Payload.Dec(l, "receivedBaseQty"),
                OnHandBaseQty = Payload.Dec(l, "onHandBaseQty"),
                Share = Payload.Dec(l, "share"),
                ToStock = Payload.Dec(l, "toStock"),
                ToCostOfSales = Payload.Dec(l, "toCostOfSales"),
            };
            charge.Lines.Add(shared);
            // Each move revalues one location. The state defaults to "sellable" and is parsed
            // ignoring case. The snapshot holds the line's base unit with quantity 0 and factor 1.
            // The source keeps this shared line's id, so the void handler can reverse the move
            // line by line.
            foreach (var mv in Payload.Each(l, "moves"))
            {
                var state = Enum.Parse<StockState>(Payload.StrOrNull(mv, "state") ?? "sellable", true);
                await _stock.RevalueAsync(actor, Payload.Get<Guid>(mv, "locationId"), shared.ProductId, state,
                    shared.Description, Payload.Dec(mv, "value"), MovementType.LaterCharge,
                    new MovementSource("purchase_later_charge", id, shared.Id, date), new UnitSnapshot(shared.BaseUnitCode, 0m, 1m), ct);
            }
        }

        // The stock and cost-of-sales debits and the supplier credit use the header totals from
        // the payload.
        var draw = new JournalDraft()
            .Debit("1200", charge.ToStock)
            .Debit("5050", charge.ToCostOfSales)
            .Credit("2000", charge.OnSupplierBill, PartyType.Supplier, charge.SupplierId);
        // Items on the supplier bill are already inside the 2000 credit above, so only the other
        // items get their own credit. Each such credit carries its tender, and a shift only when
        // paid in cash.
        foreach (var i in charge.Items.Where(i => !i.OnSupplierBill))
            draw.Credit(i.AccountCode!, i.Amount, null, null, i.Tender == Tender.Cash ? i.ShiftId : null, i.Tender);
        _db.PurchaseLaterCharges.Add(charge);
        // Item kinds are turned into lower-case labels and de-duplicated, so two items of the same
        // kind show one label.
        var how = string.Join(", ", charge.Items.Select(i => PurchaseCharges.Label(i.Kind).ToLowerInvariant()).Distinct());
        // The text gains ", their bill …" only when a reference was sent.
        await _journal.PostAsync(actor, date, "purchase_later_charge", id, charge.Number,
            $"Later charge on {receipt.Number} ({receipt.SupplierName}): {how}" +
            (charge.Reference is null ? "" : $", their bill {charge.Reference}"), draw, ct);
    }
}
