using PriveLio.Contracts.V1;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

// Moved out of AnalysisService.SalesByDay.cs: the same report as SalesByTenderAsync in AnalysisService.SalesByTender.cs, written
// against another schema (Payments/ReturnPayments sets, Sale.Change, TenderTotalDto rows).
public sealed partial class AnalysisService
{
    /// <summary>The sales by tender report over the date range. It has one row per tender with any activity.
    /// A tender's total is its payments on the completed bills (cash less the bill's change), less the amounts that
    /// the period's returns paid back in that tender. The largest total comes first.</summary>
    public async Task<SalesByTenderDto> SalesByTenderAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        actor.Require(Permission.ReportsView);
        Period(from, to);
        var paymentRows = await db.Payments.AsNoTracking()
            .Join(db.Sales.AsNoTracking()
                    .Where(s => s.Status == SaleStatus.Completed && s.TenantId == actor.TenantId
                                && s.BusinessDate >= from && s.BusinessDate <= to),
                p => p.SaleId, s => s.Id, (p, s) => new { p.SaleId, p.Tender, Amount = p.Tender == Tender.Cash ? p.Amount - s.Change : p.Amount })
            .ToListAsync(ct);
        var returned = await db.ReturnPayments.AsNoTracking()
            .Join(db.SaleReturns.AsNoTracking()
                    .Where(r => r.TenantId == actor.TenantId && r.BusinessDate >= from && r.BusinessDate <= to),
                p => p.SaleReturnId, r => r.Id, (p, r) => new { p.Tender, p.Amount })
            .ToListAsync(ct);
        List<TenderTotalDto> rows = paymentRows.GroupBy(p => p.Tender).Select(g => (g.Key, g.Sum(p => p.Amount)))
            .Concat(returned.GroupBy(r => r.Tender).Select(g => (g.Key, -g.Sum(r => r.Amount))))
            .GroupBy(x => x.Item1).Select(g => new TenderTotalDto((int)g.Key, g.Sum(x => x.Item2)))
            .OrderByDescending(x => x.Total).ToList();
        return new SalesByTenderDto(from, to, rows);
    }
}
