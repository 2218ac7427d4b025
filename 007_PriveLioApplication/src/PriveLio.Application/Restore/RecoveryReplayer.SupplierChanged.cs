using System.Text.Json;

using Microsoft.EntityFrameworkCore;

using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Purchasing;

namespace PriveLio.Application.Restore;

/// <summary>Writes one synced fact into the store as the PC that owns it wrote it.
/// A fact it cannot place is refused and named, never skipped and never saved as if it placed.</summary>
public sealed partial class RecoveryReplayer
{
    /// <summary>Moves one bill from one supplier to another on the store PC. Anything already applied is left where it has put it, and anything the payload does not prove
    /// is refused outright: a bill that is no longer under the supplier the change was made from is something the shopkeeper decided since, and is not moved by guessing.</summary>
    private async Task SupplierChangedAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        Guid changeId = Payload.Id(p, "id");
        if (await _db.PurchaseSupplierChanges.AnyAsync(c => c.Id == changeId, ct)) return;
        Guid receiptId = Payload.Get<Guid>(p, "receiptId");
        PurchaseReceipt? bill = await _db.PurchaseReceipts.SingleOrDefaultAsync(x => x.Id == receiptId, ct)
            ?? throw new NotRecoveredException("The bill it moves is not on this PC.");
        Guid toId = Payload.Get<Guid>(p, "toSupplierId");
        await RequireSupplierAsync(toId, ct);
        Guid fromId = Payload.GuidOrNull(p, "fromSupplierId") ?? bill.SupplierId;
        if (fromId != bill.SupplierId)
            throw new NotRecoveredException("The bill is not under the supplier it was moved from on this PC. Move it by hand (Purchases › the bill › Change supplier).");
        Supplier to = await _db.Suppliers.AsNoTracking().SingleAsync(s => s.Id == toId, ct);
        Actor moved = await ActorAsync(owner, e, p, ct, "staffId", "staffName");
        decimal total = Payload.Dec(p, "total", bill.Total);
        decimal paid = Payload.Dec(p, "paidAmount", bill.PaidAmount);
        string reason = Payload.StrOrNull(p, "reason") ?? "Moved on the old store PC";
        // The books follow the bill: its whole amount moves from the old supplier to the new one, and what was paid moves with it.
        JournalDraft draft = new JournalDraft()
            .Debit("2000", total, PartyType.Supplier, fromId)
            .Credit("2000", total, PartyType.Supplier, toId);
        if (paid > 0m) draft.Credit("2000", paid, PartyType.Supplier, fromId).Debit("2000", paid, PartyType.Supplier, toId);
        await _journal.PostAsync(moved, Payload.Date(p, "businessDate"), "purchase_supplier_change", bill.Id, bill.Number, $"{bill.Number} moved from {bill.SupplierName} to {to.Name}: {reason}", draft, ct);
        _db.PurchaseSupplierChanges.Add(new PurchaseSupplierChange
        {
            Id = changeId,
            TenantId = owner.TenantId,
            ReceiptId = bill.Id,
            FromSupplierId = fromId,
            FromSupplierName = bill.SupplierName,
            ToSupplierId = toId,
            ToSupplierName = to.Name,
            Amount = Payload.Dec(p, "amount", total - paid),
            Reason = reason,
            BusinessDate = Payload.Date(p, "businessDate"),
            ChangedAtUtc = Payload.TimeOrNull(p, "changedAtUtc") ?? e.OccurredAtUtc,
            StaffId = moved.StaffId,
            StaffName = moved.StaffName,
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId
        });
        bill.SupplierId = toId;
        bill.SupplierName = to.Name;
    }
}
