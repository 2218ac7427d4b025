using PriveLio.Application.Parties;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

/// <summary>
/// Analysis-page aggregates that the client cannot reasonably compute itself:
/// the per-tender settlement breakdown, the party-aging table and the
/// product base-unit index.
/// </summary>
public sealed partial class AnalysisService
{
    /// <summary>AR/AP aging by days since the charge date as at a date (the
    /// business date of today by default), in 0–30, 31–60, 61–90 and over-90
    /// day bands per party.</summary>
    public async Task<AgingDto> AgingAsync(Actor actor, PartyTypeDto type,
                                           DateOnly? asOf, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        var date = asOf ?? clock.BusinessDate(clock.UtcNow);

        var names = type == PartyTypeDto.Customer
            ? await db.Customers.AsNoTracking()
                .Where(c => c.TenantId == actor.TenantId)
                .ToDictionaryAsync(c => c.Id, c => c.Name, ct)
            : await db.Suppliers.AsNoTracking()
                .Where(s => s.TenantId == actor.TenantId)
                .ToDictionaryAsync(s => s.Id, s => s.Name, ct);

        var charges = await OpenItems.AllChargesAsync(db,
            actor.TenantId, type == PartyTypeDto.Customer ? PartyType.Customer : PartyType.Supplier, null,
            asOf: date, ct: ct);

        var rows = new List<AgingRowDto>();
        foreach (var g in charges.Where(c => c.Due > 0).GroupBy(c => c.PartyId))
        {
            var open = g.Select(c => (c.Date, c.Due)).ToList();
            var total = open.Sum(o => o.Due);
            if (total == 0) continue;
            decimal Bucket(int lo, int hi) => open
                .Where(o => (int)(date.DayNumber - o.Date.DayNumber) is var d && d >= lo && d <= hi)
                .Sum(o => o.Item2);

            rows.Add(new(g.Key, names.GetValueOrDefault(g.Key, "?"),
                Bucket(int.MinValue, 30), Bucket(31, 60), Bucket(61, 90), Bucket(91, int.MaxValue),
                total, open.Min(o => o.Item1)));
        }

        rows = rows.OrderByDescending(r => r.Over90).ThenByDescending(r => r.Total).ToList();
        return new(type == PartyTypeDto.Customer ? "customer" : "supplier", date, rows,
            rows.Sum(r => r.Current), rows.Sum(r => r.Days31To60), rows.Sum(r => r.Days61To90),
            rows.Sum(r => r.Over90), rows.Sum(r => r.Total));
    }

    /// <summary>
    /// Base-unit code per product, for the given products or, with null, for all.
    /// One query either way.
    /// </summary>
    public async Task<Dictionary<Guid, string>> BaseUnitsAsync(
        IReadOnlyCollection<Guid>? ids, CancellationToken ct = default)
    {
        var q = db.ProductUnits.AsNoTracking().Where(u => u.IsBase);
        if (ids is not null) q = q.Where(u => ids.Contains(u.ProductId));
        var rows = await q
            .Select(u => new { u.ProductId, u.Code })
            .ToListAsync(ct);
        return rows.GroupBy(u => u.ProductId)
                   .ToDictionary(g => g.Key, g => g.First().Code);
    }
}
