using PriveLio.Contracts.V1;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

public sealed partial class ReportService
{
    // ---------- Customer advances ----------

    /// <summary>Advance balances per customer as of a date, from the postings to the customer advance account (2100):
    /// deposits, advance used on sales net of returns and voids, refunds, and the net balance owed to the customer.</summary>
    public async Task<AdvancesReportDto> AdvancesAsync(Actor actor, DateOnly? asOf, CancellationToken ct = default)
    {
        actor.Require("reports.view");
        var d = asOf ?? _clock.BusinessDate(_clock.UtcNow);

        var lines = await _db.JournalLines.AsNoTracking()
            .Where(l => l.AccountCode == "2100" && l.PartyId != null)
            .Join(_db.JournalEntries.AsNoTracking().Where(e => e.TenantId == actor.TenantId && e.BusinessDate <= d),
                  l => l.EntryId, e => e.Id,
                  (l, e) => new { PartyId = l.PartyId!.Value, e.SourceType, l.Debit, l.Credit })
            .ToListAsync(ct);

        var ids = lines.Select(l => l.PartyId).Distinct().ToList();
        var customers = await _db.Customers.AsNoTracking().Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);

        var rows = lines.GroupBy(l => l.PartyId).Select(g =>
        {
            var cust = customers.GetValueOrDefault(g.Key);
            return new AdvanceRowDto(g.Key, cust?.Name ?? "(unknown customer)", cust?.Phone,
                g.Where(x => x.SourceType == "customer_deposit").Sum(x => x.Credit),
                g.Where(x => x.SourceType == "sale").Sum(x => x.Debit)
                    - g.Where(x => x.SourceType is "sale_return" or "sale_void").Sum(x => x.Credit),
                g.Where(x => x.SourceType == "advance_refund").Sum(x => x.Debit),
                g.Sum(x => x.Credit - x.Debit));
        }).OrderByDescending(r => r.Balance).ThenBy(r => r.Name).ToList();

        return new AdvancesReportDto(d, rows, rows.Sum(r => r.Balance));
    }
}
