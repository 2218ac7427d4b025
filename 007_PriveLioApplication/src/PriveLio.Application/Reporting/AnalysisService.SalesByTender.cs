using System.Linq.Expressions;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

/// <summary>Sales analysis grains, all anchored to <b>business date</b>
/// (<c>Sale.BusinessDate</c>), scoped to the acting user's tenant.</summary>
public sealed partial class AnalysisService
{
    /// <summary>By tender over the period: payments of Completed sales and the returns booked
    /// in the period, one row per tender present in either, with Received, Refunded and Net
    /// totals across all tenders.</summary>
    public async Task<SalesByTenderDto> SalesByTenderAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        actor.Require("reports.view");
        Period(from, to);
        var sales = db.Sales.AsNoTracking()
            .Where(s => s.Status == DocumentStatus.Posted && s.TenantId == actor.TenantId
                && s.BusinessDate >= from && s.BusinessDate <= to);
        var paid = await db.SalePayments.AsNoTracking()
            .Join(sales, p => p.SaleId, s => s.Id, (p, s) => new { p.SaleId, p.Tender, p.Amount })
            .ToListAsync(ct);
        var refunds = await db.SaleReturns.AsNoTracking()
            .Where(r => r.TenantId == actor.TenantId && r.BusinessDate >= from && r.BusinessDate <= to)
            .Select(r => new { r.RefundTender, r.Total })
            .ToListAsync(ct);
        var rows = paid.Select(p => p.Tender).Concat(refunds.Select(r => r.RefundTender)).Distinct().OrderBy(t => t)
            .Select(t =>
            {
                decimal received = paid.Where(p => p.Tender == t).Sum(p => p.Amount), refunded = refunds.Where(r => r.RefundTender == t).Sum(r => r.Total);
                return new TenderPeriodRowDto((TenderDto)t, paid.Where(p => p.Tender == t).Select(p => p.SaleId).Distinct().Count(), received, refunded, received - refunded);
            }).ToList();
        return new SalesByTenderDto(
            from, to, rows,
            rows.Sum(r => r.Received),
            rows.Sum(r => r.Refunded),
            rows.Sum(r => r.Net));
    }
}
