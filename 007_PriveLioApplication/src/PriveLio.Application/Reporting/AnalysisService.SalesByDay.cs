using PriveLio.Contracts.V1;
using PriveLio.Domain;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

/// <summary>The sales-analysis reports. They are read-only, tenant-scoped and need <c>ReportsView</c>. They
/// aggregate the recorded sales and returns (net, tax and cost figures).</summary>
public sealed partial class AnalysisService
{
    /// <summary>The sales by day report over the date range. One row per calendar day in <c>[from, to]</c>,
    /// days without sales included. Each row holds the day's completed bill count, the day's return count, the
    /// net of the day's sales, the net of its returns, the net after returns and the tax after returns. It also
    /// holds the gross profit: the net after returns less the cost of the sold lines. The returned cost is added
    /// back and the later item charges booked to that day are deducted. The span may be at most 366 days.
    /// The object also carries the period totals.</summary>
    public async Task<SalesByDayDto> SalesByDayAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        actor.Require(Permissions.ReportsView);
        Period(from, to);
        if (to.DayNumber - from.DayNumber > 366)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["to"] = "Choose at most a year of days." });

        IQueryable<Sale> billed = db.Sales.AsNoTracking()
            .Where(s => s.Status == DocumentStatus.Posted && s.TenantId == actor.TenantId
                        && s.BusinessDate >= from && s.BusinessDate <= to);
        List<DateOnly> noteDays = await billed.Select(s => s.BusinessDate).ToListAsync(ct);
        // Net, tax and cost of each line on the period's completed sales.
        var billedLines = await db.SaleLines.AsNoTracking()
            .Join(billed, l => l.SaleId, s => s.Id, (l, s) => new { s.BusinessDate, l.Net, l.Tax, l.Cost })
            .ToListAsync(ct);
        var returnedParts = await db.SaleReturns.AsNoTracking()
            .Where(r => r.TenantId == actor.TenantId && r.BusinessDate >= from && r.BusinessDate <= to)
            .Select(r => new { r.BusinessDate, r.NetTotal, r.TaxTotal, r.CostTotal })
            .ToListAsync(ct);
        Dictionary<DateOnly, decimal> charges = await LaterChargesToCostOfSalesAsync(actor.TenantId, from, to, ct);

        var rows = new List<DaySalesRowDto>();
        for (DateOnly day = from; day <= to; day = day.AddDays(1))
        {
            DateOnly d = day;
            var lines = billedLines.Where(x => x.BusinessDate == d).ToList();
            var returns = returnedParts.Where(x => x.BusinessDate == d).ToList();
            decimal net = lines.Sum(x => x.Net), returned = returns.Sum(x => x.NetTotal);
            decimal cost = lines.Sum(x => x.Cost) - returns.Sum(x => x.CostTotal) + charges.GetValueOrDefault(d);
            rows.Add(new DaySalesRowDto(d, noteDays.Count(b => b == d), returns.Count, net, returned, net - returned,
                lines.Sum(x => x.Tax) - returns.Sum(x => x.TaxTotal), net - returned - cost));
        }

        return new SalesByDayDto(from, to, rows, rows.Sum(x => x.Bills), rows.Sum(x => x.NetAfterReturns),
            rows.Sum(x => x.GrossProfit));
    }

}
