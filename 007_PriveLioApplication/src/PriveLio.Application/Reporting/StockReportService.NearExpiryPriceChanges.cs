using System.Text.Json;
using PriveLio.Application.Identity;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

/// <summary>
/// Stock &amp; inventory reports: low stock, near expiry, slow moving, stock in/out,
/// purchases by title, sales by cashier, price changes.
/// </summary>
public sealed partial class StockReportService
{
    private static readonly PriceSource[] Changed =
        [PriceSource.ManualOverride, PriceSource.CustomerContract, PriceSource.TierPrice, PriceSource.PriceList, PriceSource.QuantityBreak, PriceSource.Promotion];

    private readonly IStoreDb _db;
    private readonly IClock _clock;

    public StockReportService(IStoreDb db, IClock clock)
    {
        _db = db;
        _clock = clock;
    }

    /// <summary>
    /// Still-sellable batches on hand expiring within <paramref name="days"/> days (expired ones included), plus the
    /// undated batches. Not cost-masked: a batch's expiry date isn't a cost.
    /// </summary>
    public async Task<NearExpiryDto> NearExpiryAsync(Actor actor, int days, CancellationToken ct)
    {
        actor.Require("stock.view");
        if (days is < 1 or > 365)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?> { ["days"] = "1 to 365 days." });
        }

        var today = _clock.BusinessDate(_clock.UtcNow);
        var (rows, unknownRows) = await ExpiryBatchesAsync(_db, actor.TenantId, today, ct);
        var filtered = rows
            .Where(r => r.DaysLeft <= days)
            .OrderBy(r => r.ExpiryDate).ThenBy(r => r.Title)
            .ToList();
        return new NearExpiryDto(today, days, filtered, filtered.Count(r => r.DaysLeft < 0), unknownRows);
    }

    /// <summary>Bill lines sold at other than the shop's own price, or with a discount, newest first. The totals
    /// cover every line of the period; the rows are the newest <paramref name="take"/>.</summary>
    public async Task<PriceChangesDto> PriceChangesAsync(Actor actor, DateOnly from, DateOnly to, int take, CancellationToken ct)
    {
        actor.Require("reports.view");
        Period(from, to);
        var lines = await _db.SaleLines.AsNoTracking()
            .Join(_db.Sales.AsNoTracking().Where(s => s.TenantId == actor.TenantId && s.Status == DocumentStatus.Posted
                    && s.BusinessDate >= from && s.BusinessDate <= to), l => l.SaleId, s => s.Id, (l, s) => new { l, s })
            .Where(x => Changed.Contains(x.l.PriceSource) || x.l.Discount > 0m)
            .ToListAsync(ct);
        var unitIds = lines.Select(x => x.l.ProductUnitId).Distinct().ToList();
        var prices = await _db.ProductPrices.AsNoTracking().Where(p => unitIds.Contains(p.ProductUnitId)).ToListAsync(ct);
        decimal? listPrice(SaleLine l, Sale s) => prices
            .Where(p => p.ProductUnitId == l.ProductUnitId && p.Tier == s.PriceTier && p.EffectiveFrom <= s.BusinessDate
                        && (p.EffectiveTo == null || p.EffectiveTo >= s.BusinessDate))
            .OrderByDescending(p => p.EffectiveFrom).Select(p => (decimal?)p.Price).FirstOrDefault();
        var rows = lines.OrderByDescending(x => x.s.PostedAtUtc).ThenBy(x => x.l.LineNo).Select(x =>
        {
            var list = listPrice(x.l, x.s);
            return new PriceChangeRowDto(x.s.Id, x.s.Number, x.s.BusinessDate, x.s.PostedAtUtc, x.s.StaffName,
                x.s.CustomerId is null ? null : x.s.CustomerName, x.l.ProductId, x.l.Sku, x.l.Description, x.l.UnitCode,
                x.l.Qty, list, x.l.UnitPrice, JsonNamingPolicy.SnakeCaseLower.ConvertName(x.l.PriceSource.ToString()), x.l.PriceNote,
                x.l.Discount, x.l.DiscountReason, x.l.Net, x.l.Cost, x.l.Net < x.l.Cost,
                Money.Round(((list ?? x.l.UnitPrice) - x.l.UnitPrice) * x.l.Qty + x.l.Discount));
        }).ToList();
        var bySource = rows.GroupBy(r => r.PriceSource)
            .Select(g => new PriceSourceTotalDto(g.Key, g.Count(), g.Sum(r => r.Discount), g.Sum(r => r.Given))).ToList();
        return new PriceChangesDto(from, to, rows.Take(Math.Clamp(take, 1, 5000)).ToList(), rows.Count,
            rows.Sum(r => r.Discount), rows.Sum(r => r.Given), rows.Count(r => r.BelowCost), bySource);
    }

    /// <summary>Name per brand id for the reports tenant (the brand column of the stock reports).</summary>
    private async Task<Dictionary<Guid, string>> BrandsAsync(Guid tenantId, CancellationToken ct)
        => await _db.Brands.AsNoTracking().Where(p => p.TenantId == tenantId)
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

    private static void Period(DateOnly from, DateOnly to)
    {
        if (to < from)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?> { ["to"] = "The end date is before the start date." });
        }
    }

    /// <summary>Lean product projection for report rows.</summary>
    private sealed record ProductName(Guid Id, string Sku, string Title, string Edition, Guid? BrandId, string Base);
}
