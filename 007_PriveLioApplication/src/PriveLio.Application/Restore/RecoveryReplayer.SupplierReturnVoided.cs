using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using System.Text.Json;

namespace PriveLio.Application.Restore;
public sealed partial class RecoveryReplayer
{
    
    /// <summary>
    /// FR-121 — A supplier return voided on the old PC. Its effect was the stock leaving for
    /// the supplier. Receive each returned movement back to the no-date rest — the void is a
    /// correction, not a back-dated receipt — reverse the return's entry and mark the document
    /// voided.
    /// </summary>
    private async Task SupplierReturnVoidedAsync(
        Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        var sr = await _db.SupplierReturns.SingleOrDefaultAsync(x => x.Id == id, ct)
                 ?? throw new NotRecoveredException("The return it voids is not on this PC.");
        if (sr.Status == DocumentStatus.Voided) return;          // already voided — nothing to add.
        var by = await ActorAsync(owner, e, p, ct, "voidedById", "voidedByName");
        var reason = Payload.StrOrNull(p, "reason") ?? "Voided on the old store PC";
        var on = Payload.DateOrNull(p, "voidedOn") ?? sr.BusinessDate;

        var returns = await _db.InventoryMovements.AsNoTracking()
            .Where(m => m.SourceType == "supplier_return" && m.SourceId == id && m.QtyBase < 0)
            .OrderBy(m => m.OccurredAtUtc).ThenBy(m => m.Id).ToListAsync(ct);
        foreach (var m in returns)
        {
            await _stock.ReceiveAsync(by, m.LocationId, m.ProductId, m.State, -m.QtyBase, -m.Value,
                MovementType.SupplierReturnVoid,
                new MovementSource("supplier_return_void", sr.Id, m.SourceLineId, on),
                new UnitSnapshot(m.UnitCode, m.UnitQty, m.Factor), ct,
                    PriveLio.Application.Posting.LotPlan.Into(await PriveLio.Application.Posting.StockLots.OfMovementAsync(_db, m.Id, ct),
                        PriveLio.Application.Posting.LotRest.NoDate));
        }
        await ReverseAsync(by, "supplier_return", sr.Id, "supplier_return_void", sr.Number,
            reason, reversalDate: on, ct: ct);
        sr.Status = DocumentStatus.Voided;
        sr.VoidedAtUtc = Payload.TimeOrNull(p, "voidedAtUtc") ?? e.OccurredAtUtc;
        sr.VoidedBy = by.StaffId == Guid.Empty ? null : by.StaffId;
        sr.VoidedByName = by.StaffName;
        sr.VoidReason = reason;
    }
}
