using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

/// <summary>
/// Analytics reports behind the report-analysis page. Read-only and
/// <c>reports.view</c>-gated. Each method returns the dto the analysis table renders.
/// </summary>
public sealed partial class AnalysisService
{
    /// <summary>
    /// Purchases grouped by supplier for the window: bill count and totals per supplier,
    /// what was sent back (supplier returns), and the payables settlements booked against
    /// the supplier. The supplier name is the snapshot captured on the bill or return.
    /// </summary>
    public async Task<PurchasesBySupplierDto> PurchasesBySupplierAsync(
        Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        actor.Require("reports.view");
        Period(from, to);

        // Posted bill headers in the window.
        var bills = await db.PurchaseReceipts.AsNoTracking()
            .Where(p => p.TenantId == actor.TenantId && p.Status == DocumentStatus.Posted && p.BusinessDate >= from && p.BusinessDate <= to)
            .Select(p => new
            {
                p.SupplierId, p.SupplierName,
                p.GrossTotal, p.DiscountTotal, p.Total, p.PaidAmount,
            })
            .ToListAsync(ct);

        // Sent-back per supplier (supplier returns). Carries the supplier-name snapshot so an
        // otherwise-empty supplier still shows.
        var returns = await db.SupplierReturns.AsNoTracking()
            .Where(r => r.TenantId == actor.TenantId && r.BusinessDate >= from && r.BusinessDate <= to)
            .Select(r => new { r.SupplierId, r.SupplierName, r.ClaimTotal })
            .ToListAsync(ct);

        // Payables settlements per party. We pull each line's debit/credit alongside the
        // party, so payments and credits can be told apart.
        var settlements = await db.JournalLines.AsNoTracking()
            .Where(l => l.AccountCode == "2000" && l.PartyId != null)
            .Join(db.JournalEntries.AsNoTracking().Where(e => e.TenantId == actor.TenantId && e.BusinessDate >= from && e.BusinessDate <= to),
                  l => l.EntryId, e => e.Id,
                  (l, e) => new { PartyId = l.PartyId!.Value, l.Debit, l.Credit })
            .ToListAsync(ct);

        // One row per supplier seen on a bill or a return, named by the first snapshot found.
        var dtos = bills.Select(b => (b.SupplierId, b.SupplierName))
            .Concat(returns.Select(r => (r.SupplierId, r.SupplierName)))
            .GroupBy(x => x.SupplierId)
            .ToDictionary(g => g.Key, g => g.First().SupplierName)
            .Select(kv =>
            {
                var supplierBills = bills.Where(b => b.SupplierId == kv.Key).ToList();
                var supplierSettlements = settlements.Where(s => s.PartyId == kv.Key).ToList();
                var paid = supplierSettlements.Sum(s => s.Debit);
                return new SupplierPurchasesRowDto(
                    kv.Key, kv.Value,
                    supplierBills.Count,
                    supplierBills.Sum(b => b.GrossTotal),
                    supplierBills.Sum(b => b.DiscountTotal),
                    supplierBills.Sum(b => b.Total),
                    supplierBills.Sum(b => b.PaidAmount) + (paid > 0 ? paid : 0m),
                    returns.Where(r => r.SupplierId == kv.Key).Sum(r => r.ClaimTotal),
                    supplierSettlements.Sum(s => s.Credit));
            })
            .OrderByDescending(r => r.Net)
            .ThenBy(r => r.Supplier)
            .ToList();

        return new PurchasesBySupplierDto(from, to, dtos, dtos.Sum(r => r.Bills),
            dtos.Sum(r => r.Net), dtos.Sum(r => r.PaidAtReceipt));
    }
}
