/*
 * Totals posted sales per cashier or per counter over a date range, alongside the returns recorded
 * by the same key. Sales, their lines and returns are loaded first. Display names for the chosen
 * key follow. Each sale is then mapped to its key so that lines, which carry only a sale id, can
 * be attributed. Rows are built over every key seen in either sales or returns and sorted by sales
 * value.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

public sealed partial class StockReportService
{
    public async Task<SalesByCashierDto> SalesByCashierAsync(Actor actor, DateOnly from, DateOnly to, string by, CancellationToken ct)
    {
        // A null `by` means cashier, and case and surrounding spaces are ignored. Any other value
        // raises the validation error.
        actor.Require("reports.view");
        Period(from, to);
        bool byCounter = (by ?? "cashier").Trim().ToLowerInvariant() switch
        {
            "cashier" => false,
            "counter" => true,
            _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["by"] = "Choose cashier or counter." }),
        };

        // This query is composed once and used twice, for the sale headers and again for the line
        // join, so both apply the same filter.
        var salesQuery = _db.Sales.AsNoTracking()
            .Where(s => s.Status == DocumentStatus.Posted && s.TenantId == actor.TenantId
                && s.BusinessDate >= from && s.BusinessDate <= to);
        var sales = await salesQuery
            .Select(s => new { s.Id, s.StaffId, s.CounterId })
            .ToListAsync(ct);
        var lines = await _db.SaleLines.AsNoTracking()
            .Join(salesQuery, l => l.SaleId, s => s.Id, (l, s) => new { l.SaleId, l.Net, l.Discount })
            .ToListAsync(ct);
        // Returns are filtered only by tenant and business date.
        var returns = await _db.SaleReturns.AsNoTracking()
            .Where(r => r.TenantId == actor.TenantId && r.BusinessDate >= from && r.BusinessDate <= to)
            .Select(r => new { r.StaffId, r.CounterId, r.NetTotal })
            .ToListAsync(ct);

        Dictionary<Guid, string> names;
        if (byCounter)
        {
            // Only counters of the actor's branch are named. Any other counter key falls back to
            // its id text.
            var counters = await _db.Counters.AsNoTracking().Where(c => c.BranchId == actor.BranchId).ToListAsync(ct);
            names = counters.ToDictionary(c => c.Id, c => c.Name + " (" + c.Code + ")");
        }
        else
        {
            // Staff who only recorded returns are included so that their rows still get a name.
            var staffIds = sales.Select(s => s.StaffId).Concat(returns.Select(r => r.StaffId)).Distinct().ToList();
            names = await _db.Staff.AsNoTracking().Where(s => staffIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.DisplayName, ct);
        }
        // Maps each sale id to its grouping key, so that the line totals below can be split per
        // key.
        var saleKey = sales.ToDictionary(s => s.Id, s => byCounter ? s.CounterId : s.StaffId);

        // The key set is the union of sale and return keys. A null key gathers its entries into
        // one row reported with Guid.Empty.
        var rows = sales.Select(s => byCounter ? s.CounterId : s.StaffId).Concat(returns.Select(r => byCounter ? r.CounterId : r.StaffId))
            .Distinct()
            .Select(key =>
            {
                // Example: 4 bills with line net 200 give an average of 50. A returns-only row has
                // 0 bills and a null average.
                int bills = sales.Count(s => byCounter ? s.CounterId == key : s.StaffId == key);
                decimal net = lines.Where(l => saleKey.TryGetValue(l.SaleId, out var k) && k == key).Sum(l => l.Net);
                var own = returns.Where(r => (byCounter ? r.CounterId : r.StaffId) == key).ToList();
                decimal returned = own.Sum(r => r.NetTotal);
                // The fallback name is the key's text, and a null key gives an empty string.
                return new CashierSalesRowDto(key ?? Guid.Empty,
                    names.TryGetValue(key ?? Guid.Empty, out var n) ? n : key.ToString(),
                    bills, net,
                    lines.Where(l => saleKey.TryGetValue(l.SaleId, out var k) && k == key).Sum(l => l.Discount),
                    own.Count, returned, net - returned, bills > 0 ? net / bills : null);
            })
            .OrderByDescending(r => r.Sales).ThenBy(r => r.Name).ToList();

        // The bill total counts every sale in the period. The net total is the sum of the row
        // nets, before returns.
        return new SalesByCashierDto(from, to, byCounter ? "counter" : "cashier", rows, sales.Count, rows.Sum(r => r.Net));
    }
}
