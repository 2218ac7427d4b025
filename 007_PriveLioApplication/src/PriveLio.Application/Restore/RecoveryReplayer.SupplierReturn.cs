/*
 * Replays a return of stock to a supplier from a synced event payload. It builds the return
 * document and its lines, issues each line's stock out of a single location through the stock
 * service, and then posts a journal entry from the claim and cost totals the payload carries. If a
 * return with the same id is already stored, the method stops before anything is written, so a
 * repeated event adds nothing.
 */
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    private async Task SupplierReturnAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        // A return already stored under this id means the event was replayed before, so the method
        // exits without touching stock or books.
        if (await _db.SupplierReturns.AnyAsync(x => x.Id == id, ct)) return;
        var supplierId = Payload.Get<Guid>(p, "supplierId");
        // The supplier is checked through RequireSupplierAsync before the SingleAsync load below,
        // which throws when no row matches.
        await RequireSupplierAsync(supplierId, ct);
        var supplier = await _db.Suppliers.AsNoTracking().SingleAsync(s => s.Id == supplierId, ct);
        var staff = await ActorAsync(owner, e, p, ct, "staffId", "staffName");
        // Store settings supply the fallback location when no line names one; SingleAsync requires
        // exactly one settings row.
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // The lines are materialised once because they are walked twice: here to find the
        // location, and again in the loop.
        var lines = Payload.Each(p, "lines").ToList();
        // The whole return uses one location: the first line with a locationId wins, and later
        // lines' locations are ignored. Example: lines with null, L2, L3 give L2; all null gives
        // the store default.
        var locationId = lines.Select(l => Payload.GuidOrNull(l, "locationId")).FirstOrDefault(l => l.HasValue) ?? settings.DefaultLocationId;
        var date = Payload.Date(p, "businessDate");
        // Header totals are taken from the payload as written, not recomputed from the lines, and
        // a missing total becomes 0.
        var psr = new SupplierReturn
        {
            Id = id, TenantId = owner.TenantId, BranchId = owner.BranchId, LocationId = locationId,
            Number = Payload.Str(p, "number"), SupplierId = supplierId,
            SupplierName = supplier.Name, BusinessDate = date, PostedAtUtc = e.OccurredAtUtc,
            Reason = Payload.StrOrNull(p, "reason") ?? "Returned on the old store PC",
            Reference = Payload.StrOrNull(p, "reference"),
            OutsideWindow = Payload.Bool(p, "outsideWindow", false),
            WindowOverrideReason = Payload.StrOrNull(p, "windowOverrideReason"),
            ApprovedByName = Payload.StrOrNull(p, "approvedByName"),
            PastShopLimit = Payload.Bool(p, "pastShopLimit", false),
            ClaimTotal = Payload.Dec(p, "claimTotal", 0m),
            CostTotal = Payload.Dec(p, "costTotal", 0m),
            CommandId = Payload.GuidOrNull(p, "commandId") ?? e.EventId,
            StaffId = staff.StaffId
        };
        // Line numbers are assigned in payload order starting at 1; they are not read from the
        // payload.
        var lineNo = 0;
        foreach (var l in lines)
        {
            var product = await ProductOfAsync(Payload.Get<Guid>(l, "productId"), "return to the supplier", ct);
            var unitId = Payload.GuidOrNull(l, "productUnitId");
            var unitCode = Payload.StrOrNull(l, "unitCode");
            // The unit is matched by exact unit id, then by a code that matches ignoring case,
            // then falls back to the product's base unit, so an unknown id or code lands on the
            // base unit instead of failing.
            var selected = product.Units.FirstOrDefault(x => unitId is not null && x.Id == unitId)
                           ?? product.Units.FirstOrDefault(x => unitCode is not null
                                  && string.Equals(x.Code, unitCode, StringComparison.OrdinalIgnoreCase))
                           ?? product.BaseUnit;
            // Factor falls back to the selected unit's factor, but Qty, BaseQty and Cost default
            // to 0 when missing; BaseQty is not derived from Qty times Factor here.
            var line = new SupplierReturnLine
            {
                Id = Payload.Id(l, "id"), ReturnId = id, LineNo = ++lineNo,
                ProductId = product.Id,
                ProductUnitId = selected.Id, Sku = product.Sku, Description = product.DisplayName,
                UnitCode = selected.Code,
                Factor = Payload.Dec(l, "factor", selected.FactorToBase),
                Qty = Payload.Dec(l, "qty", 0m), BaseQty = Payload.Dec(l, "baseQty", 0m),
                State = Payload.Opt<StockState?>(l, "state") ?? StockState.Sellable,
                UnitPrice = Payload.Dec(l, "unitPrice", 0m),
                ClaimAmount = Payload.Dec(l, "claimAmount", 0m),
                Cost = Payload.Dec(l, "cost", 0m),
                LastReceivedOn = Payload.DateOrNull(l, "lastReceivedOn"),
                FromReceiptId = Payload.GuidOrNull(l, "fromReceiptId"),
                FromReceiptNumber = Payload.StrOrNull(l, "fromReceiptNumber")
            };
            // Stock leaves with the payload's base quantity and cost, preferring the lots listed
            // on the line. The unit snapshot records the selected unit's own factor even when the
            // line stored a different payload factor.
            await _stock.IssueValueAsync(staff, locationId, product.Id, line.State, product.DisplayName,
                line.BaseQty, line.Cost, MovementType.SupplierReturn,
                new MovementSource("supplier_return", id, line.Id, date),
                new UnitSnapshot(selected.Code, line.Qty, selected.FactorToBase), ct,
                LotsOf(l, "lots", "qty"));
            psr.Lines.Add(line);
        }
        _db.SupplierReturns.Add(psr);
        // A replayed supplier return is transaction truth for what the desktop already
        // wrote locally: record the original claimTotal/costTotal as-is.
        var journal = new JournalDraft()
            .Debit("1150", psr.ClaimTotal, PartyType.Supplier, supplierId)
            .Credit("1200", psr.CostTotal);
        // The gap between the claim on the supplier and the cost taken off stock balances the
        // entry on 5200. Claim 120 with cost 100 gives a 20 credit, claim 90 with cost 100 gives a
        // 10 debit, and equal totals add no line.
        var variance = psr.ClaimTotal - psr.CostTotal;
        if (variance > 0) journal.Credit("5200", variance);
        else if (variance < 0) journal.Debit("5200", -variance);
        // Posted under source type "supplier_return" and the return's id, the same pair
        // SupplierReturnVoidedAsync reverses.
        await _journal.PostAsync(staff, date, "supplier_return", id, psr.Number,
            $"Returned to {supplier.Name}: {psr.Reason}", journal, ct);
    }
}
