/*
 * Builds one page of the bill list plus summary figures for the whole filtered set. ListAsync
 * first validates the status, date range and tier. It then narrows the tenant's sales step by step
 * into a single query, which is used three ways: foot totals and optional profit over its posted
 * bills, a count of every matching bill, and the requested page ordered newest first. Counter
 * codes and the staff picker are loaded separately and joined into the result in memory.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Fiscal;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

public sealed partial class SaleService
{
    public async Task<SaleListDto> ListAsync(Actor actor, SaleListQuery f, CancellationToken ct)
    {
        // When OwnBillsOnly gives a staff id, the list is limited to that person's bills and the
        // staff picker comes back empty.
        var own = OwnBillsOnly(actor);
        // A null status means no status filter; any other value outside the four listed is
        // rejected before a query runs.
        if (f.Status is not null and not ("on_account" or "returned" or "voided" or "fbr_pending"))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object>
            {
                ["status"] = "Use on_account, returned, voided or fbr_pending."
            });
        if (f.From is { } from && f.To is { } to && to < from)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object>
            {
                ["to"] = "The end date is before the start date."
            });
        // The tier is trimmed and lower-cased first, so " Wholesale " is accepted; null or blank
        // means every tier.
        var tier = f.Tier?.Trim().ToLowerInvariant() switch
        {
            null or "" => (PriceTier?)null,
            "retail" => PriceTier.Retail,
            "wholesale" => PriceTier.Wholesale,
            _ => throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object>
            {
                ["tier"] = "Use retail or wholesale."
            })
        };
        // A request for page 0 at size 500 reads page 1 with 200 rows.
        var pageSize = Math.Clamp(f.PageSize, 1, 200);
        var page = Math.Max(1, f.Page);

        IQueryable<Sale> q = db.Sales.AsNoTracking().Where(s => s.TenantId == actor.TenantId);
        if (own is not null) q = q.Where(s => s.StaffId == own.Value);
        if (f.From is { } fd) q = q.Where(s => s.BusinessDate >= fd);
        if (f.To is { } td) q = q.Where(s => s.BusinessDate <= td);
        if (f.CustomerId is { } cid) q = q.Where(s => s.CustomerId == cid);
        if (f.StaffId is { } sid) q = q.Where(s => s.StaffId == sid);
        if (f.CounterId is { } scid) q = q.Where(s => s.CounterId == scid);
        if (tier is { } stier) q = q.Where(s => (int)s.PriceTier == (int)stier);
        if (!string.IsNullOrWhiteSpace(f.Q))
        {
            // Numbers are matched upper-cased and names lower-cased, so "inv-7" finds a number
            // containing INV-7, and "tra" finds Traders in the customer or buyer name.
            var number = f.Q.Trim().ToUpperInvariant();
            var name = f.Q.Trim().ToLowerInvariant();
            q = q.Where(s => s.Number.Contains(number) || s.CustomerName.ToLower().Contains(name)
                || (s.BuyerName != null && s.BuyerName.ToLower().Contains(name)));
        }

        // Only PRAL-mode sale documents count. fbr_pending keeps a bill that has at least one such
        // document that is neither cancelled nor accepted.
        var fbrDocs = db.FiscalDocuments.AsNoTracking()
            .Where(d => d.Mode == FiscalMode.Pral && d.Kind == FiscalDocumentKind.Sale);
        // on_account also needs the bill to be posted, while returned keeps voided bills that had
        // returns.
        q = f.Status switch
        {
            "on_account" => q.Where(s => s.OnAccountAmount > 0 && s.Status == DocumentStatus.Posted),
            "returned" => q.Where(s => s.ReturnedTotal > 0),
            "voided" => q.Where(s => s.Status == DocumentStatus.Voided),
            "fbr_pending" => q.Where(s => fbrDocs.Any(d => d.SaleId == s.Id && d.Status != FiscalStatus.Cancelled &&
                                               d.Status != FiscalStatus.Accepted)),
            _ => q
        };

        // Foot figures over the posted bills of the whole filtered set, across all pages.
        var posted = q.Where(s => s.Status == DocumentStatus.Posted);
        // Foot rows are fetched into memory and summed there. The count below covers every
        // matching bill, whatever its status.
        var footRows = await posted
            .Select(s => new { s.Total, s.ReturnedTotal, s.OnAccountAmount }).ToListAsync(ct);
        var total = await q.CountAsync(ct);
        decimal? profit = null;
        // Profit is null for users who may not view reports. Per line it is net minus cost, less
        // returned net minus returned cost: net 1000, cost 700, returned 200 and 140 gives 240.
        if (actor.Can("reports.view"))
        {
            var ids = posted.Select(s => s.Id);
            var lines = await db.SaleLines.AsNoTracking().Where(l => ids.Contains(l.SaleId))
                .Select(l => new { l.Net, l.Cost, l.ReturnedNet, l.ReturnedCost }).ToListAsync(ct);
            profit = lines.Sum(l => l.Net - l.Cost - (l.ReturnedNet - l.ReturnedCost));
        }
        // Net sales are each posted bill's total less what was returned from it.
        var totals = new SalesSummaryDto(footRows.Count, footRows.Sum(a => a.Total - a.ReturnedTotal),
            footRows.Sum(a => a.OnAccountAmount), footRows.Sum(a => a.ReturnedTotal), profit);

        // Page 3 at 50 per page skips 100 bills and takes the next 50.
        IQueryable<Sale> ordered = q.OrderByDescending(s => s.PostedAtUtc);
        var rows = await ordered.Skip((page - 1) * pageSize).Take(pageSize)
            .Select(s => new
            {
                s.Id, s.Number, s.BusinessDate, s.PostedAtUtc, s.CustomerName, s.Total, s.ReturnedTotal,
                Lines = s.Lines.Count, s.StaffName, s.FiscalStatus,
                Fbr = fbrDocs.Where(d => d.SaleId == s.Id)
                    .Select(d => (Guid?)d.Id).FirstOrDefault(),
                s.OnAccountAmount, s.CounterId, s.CustomerId, s.Status,
                s.BuyerName, s.BuyerPhone, s.PriceTier
            })
            .ToListAsync(ct);
        // A bill whose counter id is missing, or not in this dictionary, shows no counter code.
        var counters = await db.Counters.AsNoTracking().ToDictionaryAsync(c => c.Id, c => c.Code, ct);
        // The picker offers the tenant's staff who have at least one sale, sorted by display name.
        var staff = own is null
            ? await db.Staff.AsNoTracking()
                .Where(st => st.TenantId == actor.TenantId &&
                             db.Sales.Any(s => s.StaffId == st.Id))
                .OrderBy(st => st.DisplayName)
                .Select(st => new StaffOptionDto(st.Id, st.DisplayName)).ToListAsync(ct)
            : [];
        // Any status other than Posted is reported as voided.
        return new SaleListDto(rows.Select(s => new SaleSummaryDto(
            s.Id, s.Number, s.BusinessDate, s.PostedAtUtc, s.CustomerName, s.Total, s.ReturnedTotal,
            s.Lines, s.StaffName, Snake(s.FiscalStatus), s.Fbr,
            s.OnAccountAmount, s.CounterId is { } cid2 && counters.TryGetValue(cid2, out var code) ? code : null,
            s.CustomerId, s.Status switch
            {
                DocumentStatus.Posted => "active",
                _ => "voided"
            }, s.BuyerName, s.BuyerPhone, (PriceTierDto)s.PriceTier)).ToList(), page, pageSize,
            total, totals, staff);
    }
}
