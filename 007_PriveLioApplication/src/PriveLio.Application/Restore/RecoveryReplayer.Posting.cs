using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using System.Text.Json;

namespace PriveLio.Application.Restore;

/// <summary>
/// Puts the old store PC's recorded events back on this PC, one posting step
/// at a time, through the same posting code the till uses.
/// </summary>
public sealed partial class RecoveryReplayer
{
    /// <summary>Puts one recorded event back on this PC.</summary>
    Task ReplayAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct) => e.EventType switch
    {
        "product.upserted" => ProductAsync(owner, e, p, ct),
        "customer.upserted" => CustomerAsync(owner, e, p, ct),
        "supplier.upserted" => SupplierAsync(owner, e, p, ct),
        "shift.opened" => ShiftOpenedAsync(owner, e, p, ct),
        "shift.closed" => ShiftClosedAsync(owner, e, p, ct),
        "sale.posted" => SaleAsync(owner, e, p, ct),
        "sale.voided" => SaleVoidedAsync(owner, e, p, ct),
        "sale_return.posted" => SaleReturnAsync(owner, e, p, ct),
        "customer_receipt.posted" or "supplier_payment.posted" or "customer_deposit.posted"
            or "supplier_advance.posted" or "advance_refund.posted" or "supplier_advance_refund.posted"
            => PartyPaymentAsync(owner, e, p, ct),
        "money_transfer.posted" or "expense.posted" or "bank_deposit.posted" or "bank_withdrawal.posted"
            => CashMovementAsync(owner, e, p, ct),
        "expense.voided" => ExpenseVoidedAsync(owner, e, p, ct),
        "owner_drawing.posted" or "owner_capital.posted" => CashMovementAsync(owner, e, p, ct),
        "owner_drawing.voided" or "owner_capital.voided" => OwnerCashVoidedAsync(owner, e, p, ct),
        "supplier_return.voided" => SupplierReturnVoidedAsync(owner, e, p, ct),
        "purchase_receipt.supplier_changed" => SupplierChangedAsync(owner, e, p, ct),
        "purchase_receipt.posted" => PurchaseAsync(owner, e, p, ct),
        "purchase_receipt.voided" => PurchaseVoidedAsync(owner, e, p, ct),
        "supplier_return.posted" => SupplierReturnAsync(owner, e, p, ct),
        "supplier_credit.posted" => SupplierCreditAsync(owner, e, p, ct),
        "purchase_order.created" => PurchaseOrderCreatedAsync(owner, e, p, ct),
        "purchase_order.closed" => PurchaseOrderClosedAsync(owner, e, p, ct),
        "purchase_later_charge.posted" => LaterChargeAsync(owner, e, p, ct),
        "purchase_later_charge.voided" => LaterChargeVoidedAsync(owner, e, p, ct),
        "stock_adjustment.posted" => AdjustmentAsync(owner, e, p, ct),
        "stock_adjustment.voided" => AdjustmentVoidedAsync(owner, e, p, ct),
        "stock_count.posted" => CountAsync(owner, e, p, ct),
        "stock_transfer.posted" => PlaceTransferAsync(owner, e, p, ct),
        "branch_transfer.dispatched" => TransferDispatchedAsync(owner, e, p, ct),
        "branch_transfer.received" => TransferReceivedAsync(owner, e, p, ct),
        "customer_order.created" or "customer_order.updated" => CustomerOrderAsync(owner, e, p, ct),
        "late_charge.posted" => LateChargeAsync(owner, e, p, ct),
        "late_charge.voided" => LateChargeVoidedAsync(owner, e, p, ct),
        "party_opening.posted" => PartyOpeningAsync(owner, e, p, ct),
        "money_opening.posted" => MoneyOpeningAsync(owner, e, p, ct),
        // A reading of a moment the old PC wrote down: this store's own readings
        // stand, so the snapshot is not put back over them.
        "store.alerts_snapshot" or "store.gateway_snapshot" or "store.staff_snapshot" => Task.CompletedTask,
        // A day close the old PC wrote down: not put back as a second close.
        "ledger.day_summary" => Task.CompletedTask,
        // A whole settings screen the branch saved: left for this PC to compare and change.
        "store.settings_snapshot" => throw new NotRecoveredException(
            "Settings changed on the old store PC after the backup are not put back by themselves. " +
            "Compare Settings on this PC with the branch's settings in the owner portal (PriveLio Cloud › Settings) and change what differs."),
        // A bank settlement: recorded again by hand, with the gateway's file.
        "gateway_settlement.posted" or "gateway_settlement.reversed" =>
            throw new NotRecoveredException("Online-payment settlements are not put back by themselves. Record this settlement again under Online payments › Settlements, with the gateway's file."),
        _ => throw new NotRecoveredException(
            "This kind of record (" + e.EventType + ") is not put back by this version of PriveLio. " +
            "Enter it again by hand if it matters here."),
    };

    /// <summary>The drawer a cash amount went through: the shift it names if that
    /// shift is on this PC, else the open shift at its counter.</summary>
    async Task<Guid?> DrawerAsync(JsonElement p, Guid? counterId, CancellationToken ct, string field = "shiftId")
    {
        if (Payload.GuidOrNull(p, field) is { } s)
        {
            var shift = s;
            return (await _db.Shifts.AnyAsync(x => x.Id == shift, ct))
                ? s : throw new NotRecoveredException("The shift whose drawer it went through is not on this PC.");
        }
        return counterId is { } counter
            ? await _db.Shifts.AsNoTracking().Where(x => x.CounterId == counter && x.Status == ShiftStatus.Open)
                .Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct)
            : null;
    }

    /// <summary>Voids an expense the old PC voided: its book entry is reversed and
    /// the void columns carried over.</summary>
    async Task ExpenseVoidedAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        var m = await _db.CashMovements.SingleOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotRecoveredException("The expense it voids is not on this PC.");
        if (m.Status == DocumentStatus.Voided) return;
        var actor = await ActorAsync(owner, e, p, ct, "voidedById", "voidedBy");
        var reason = Payload.StrOrNull(p, "reason") ?? "Voided on the old store PC";
        Guid? drawer = m.Tender == Tender.Cash ? await DrawerAsync(p, m.CounterId, ct, "voidShiftId") ?? m.ShiftId : null;
        await ReverseAsync(actor, "expense", m.Id, "expense_void", m.Number, reason, drawer, m.BusinessDate, ct, true, null);
        m.Status = DocumentStatus.Voided;
        m.VoidedAtUtc = Payload.TimeOrNull(p, "voidedAtUtc") ?? e.OccurredAtUtc;
        m.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
        m.VoidedByName = actor.StaffName;
        m.VoidReason = reason;
        m.VoidShiftId = drawer;
    }

    /// <summary>Voids an owner's drawing or capital the old PC voided: its book entry
    /// is reversed and the void columns carried over.</summary>
    async Task OwnerCashVoidedAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        var m = await _db.CashMovements.SingleOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotRecoveredException("The owner's cash it voids is not on this PC.");
        if (m.Status == DocumentStatus.Voided) return;
        var actor = await ActorAsync(owner, e, p, ct, "voidedById", "voidedBy");
        var reason = Payload.StrOrNull(p, "reason") ?? "Voided on the old store PC";
        var drawing = m.Kind == CashMovementKind.OwnerDrawing;
        Guid? drawer = m.Tender == Tender.Cash ? await DrawerAsync(p, m.CounterId, ct, "voidShiftId") ?? m.ShiftId : null;
        await ReverseAsync(actor, drawing ? "owner_drawing" : "owner_capital", m.Id,
            drawing ? "owner_drawing_void" : "owner_capital_void", m.Number, reason, drawer, m.BusinessDate, ct, true, null);
        m.Status = DocumentStatus.Voided;
        m.VoidedAtUtc = Payload.TimeOrNull(p, "voidedAtUtc") ?? e.OccurredAtUtc;
        m.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
        m.VoidedByName = actor.StaffName;
        m.VoidReason = reason;
        m.VoidShiftId = drawer;
    }

    /// <summary>Voids a late-payment charge the old PC voided: its book entry is
    /// reversed and the void columns carried over.</summary>
    async Task LateChargeVoidedAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        var charge = await _db.LatePaymentCharges.SingleOrDefaultAsync(x => x.Id == id, ct)
            ?? throw new NotRecoveredException("The charge it voids is not on this PC.");
        if (charge.Status == DocumentStatus.Voided) return;
        var actor = await ActorAsync(owner, e, p, ct, "voidedById", "voidedByName");
        var reason = Payload.StrOrNull(p, "reason") ?? "Voided on the old store PC";
        await ReverseAsync(actor, "late_payment_charge", charge.Id, "late_payment_charge_void", charge.Number, reason,
            null, charge.BusinessDate, ct, false, null);
        charge.Status = DocumentStatus.Voided;
        charge.VoidedAtUtc = Payload.TimeOrNull(p, "voidedAtUtc") ?? e.OccurredAtUtc;
        charge.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
        charge.VoidedByName = actor.StaffName;
        charge.VoidReason = reason;
    }

    /// <summary>The lots a line names: expiry, batch and quantity each.</summary>
    static IReadOnlyList<LotSpec> LotsOf(JsonElement line, string name = "lots", string qty = "qty") =>
        Payload.Each(line, name)
            .Select(l => new LotSpec(Payload.DateOrNull(l, "expiryDate"), Payload.StrOrNull(l, "batchNo"), Payload.Dec(l, qty, 0m)))
            .ToList();

    /// <summary>Refuses a record whose supplier is not on this PC.</summary>
    async Task RequireSupplierAsync(Guid supplierId, CancellationToken ct)
    {
        if (!await _db.Suppliers.AnyAsync(s => s.Id == supplierId, ct))
            throw new NotRecoveredException("Its supplier is not on this PC.");
    }
}
