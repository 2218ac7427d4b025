/*
 * Builds the per-brand performance report for the actor's store over a date range. Revenue comes
 * from two sources: non-voided self-serve sale lines in the business-date range, and stock
 * movements in the UTC range, priced at default resale rates. Both are mapped to a brand through
 * BrandResolver and merged into one accumulator per brand. The merged totals give revenue,
 * quantity, cost, gross profit and margin rows, plus totals and a label naming the revenue
 * sources. The store's ParsedAsDerivedSalesGross setting lets PARSED_SALE movements in and keeps
 * OUT movements out.
 */
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Store;
using PriveLio.Infrastructure.Persistence;

namespace PriveLio.Application.Reporting;

/// <summary>
/// Sales reporting service: KPIs, period series vs prior period, hourly heatmap,
/// top SKUs, payment/cashier mix, returns, and per-brand performance (rev + gross profit).
/// </summary>
public sealed partial class AnalysisService
{
    public async Task<BrandPerformanceDto> GetBrandPerformanceAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        // The permission check runs before any database work, so an actor without reports.view
        // fails with no query issued.
        actor.Require("reports.view");
        // The range has business dates for sales and UTC instants for movements. Both are compared
        // as a start that is included and an end that is excluded.
        var dayRange = ToDayRange(from, to);
        await using var db = _dbFactory.CreateDbContext();
        // Only this store's brands are loaded. Later steps drop any brand not in this map.
        var nameMap = await db.Brands.AsNoTracking()
            .Where(b => b.StoreId == actor.StoreId)
            .Select(b => new { b.Id, b.Name })
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        // The inner join to Products drops lines whose product is missing. A line's own BrandId
        // wins over the product's. IsSelfServeSale runs in memory, after all matching rows are
        // loaded.
        var salesRows = (await db.SaleLines.AsNoTracking()
            .Join(db.Sales.AsNoTracking().Where(s => s.Status != SaleStatus.VOIDED),
                l => l.SaleId, s => s.Id, (l, s) => new { l, s })
            .Where(x => x.s.BusinessDate >= dayRange.From && x.s.BusinessDate < dayRange.To)
            .Join(db.Products.AsNoTracking(), x => x.l.ProductId, p => p.Id, (x, p) => new
            {
                Sale = x.s,
                x.l.SaleId,
                BrandId = x.l.BrandId ?? p.BrandId,
                x.l.Flavor,
                p.Name,
                p.Barcode,
                p.Sku,
                Rev = x.l.LineTotal,
                Qty = x.l.Qty,
                COGS = x.l.UnitCost * x.l.Qty
            })
            .ToListAsync(ct))
            .Where(r => BrandIntentPolicy.IsSelfServeSale(r.Sale))
            .ToList();

        // The parsed-price total covers every loaded sale row, whether or not its brand resolves.
        var parsedSum = salesRows.Sum(r => BrandResolver.ResolveWithParsedHint(r.BrandId, r.Name, r.Barcode, r.Sku, r.Flavor).ParsedPriceRupees);
        // The group key can be null when no brand resolves. Those groups are skipped when merging
        // below.
        var revenueByBrand = salesRows.GroupBy(r => BrandResolver.Resolve(r.BrandId, r.Name, r.Barcode, r.Sku, r.Flavor))
            .Select(g => new { BrandId = g.Key, Revenue = g.Sum(x => x.Rev), ClientQty = g.Sum(x => x.Qty), COGS = g.Sum(x => x.COGS) })
            .ToList();

        var store = await db.StoreSettings.AsNoTracking().FirstOrDefaultAsync(s => s.StoreId == actor.StoreId, ct);
        // A store with no settings row is treated as having the flag off.
        var parsedAsDerivedGross = store?.ParsedAsDerivedSalesGross == true;
        // A movement counts if it has a product reference, is not an ADJUSTMENT, and belongs to
        // this store or has the default store id. Its barcode is the first barcode found for that
        // product.
        var revenueMoveRows = (await db.StockMovements.AsNoTracking()
            .Where(m => m.CreatedAt >= dayRange.UtcFrom && m.CreatedAt < dayRange.UtcTo && m.RefId != null
                && m.Type != MovementType.ADJUSTMENT && (m.StoreId == actor.StoreId || m.StoreId == default))
            .Select(m => new { m, Barcode = db.ProductBarcodes.AsNoTracking().Where(pb => pb.ProductId == m.RefId).Select(pb => pb.Barcode).FirstOrDefault() })
            .Join(db.Products.AsNoTracking(), x => x.m.RefId, p => p.Id, (x, p) => new
            {
                x.m.Type,
                x.m.FromLocation,
                x.m.ToLocation,
                x.m.Channel,
                BrandId = p.BrandId,
                ProductName = p.Name,
                p.Sku,
                x.Barcode,
                x.m.Flavor,
                x.m.Qty,
                LineCostRupees = x.m.LineCostRupees
            })
            .ToListAsync(ct))
            .Where(m =>
            {
                // With the flag on, PARSED_SALE movements bypass both the exclusion policy and the
                // brand check.
                if (parsedAsDerivedGross && m.Type == MovementType.PARSED_SALE) return true;
                if (BrandIntentPolicy.ExcludeFromRevenue(
                    m.Type,
                    m.FromLocation,
                    m.ToLocation,
                    m.Channel))
                    return false;
                var resolvedBrandId = BrandResolver.Resolve(
                    m.BrandId,
                    m.ProductName,
                    m.Barcode,
                    m.Sku,
                    m.Flavor);
                // A movement survives only if its brand resolves to one of this store's brands.
                return resolvedBrandId.HasValue && nameMap.ContainsKey(resolvedBrandId.Value);
            })
            .Select(m =>
            {
                var resolvedBrandId = BrandResolver.Resolve(
                    m.BrandId,
                    m.ProductName,
                    m.Barcode,
                    m.Sku,
                    m.Flavor)!.Value;
                return new
                {
                    m.Type,
                    BrandId = resolvedBrandId,
                    Qty = m.Qty,
                    m.LineCostRupees
                };
            })
            .ToList();

        // OUT movements are removed only when parsed sales are counted as gross.
        if (parsedAsDerivedGross)
            revenueMoveRows = revenueMoveRows.Where(m => m.Type != MovementType.OUT).ToList();

        var directByBrand = revenueMoveRows
            .GroupBy(m => m.BrandId)
            .Select(g => new
            {
                BrandId = g.Key,
                Revenue = g.Sum(m =>
                {
                    // The sign of Qty is dropped. For example, Qty −4 with LineCostRupees 200
                    // gives 4 units at 50 each, and revenue of 4 times the resale rate for 50. A
                    // zero quantity adds nothing, which avoids dividing by zero.
                    var qty = (decimal)Math.Abs(m.Qty);
                    if (qty <= 0m) return 0m;
                    var storeCost = m.LineCostRupees / qty;
                    return qty * MovementResaleRates.DefaultResaleRupeesPerUnit(
                        m.Type,
                        m.LineCostRupees / qty,
                        hasCost: m.LineCostRupees > 0m,
                        historicalStoreCost: storeCost);
                }),
                DirectQty = g.Sum(m => Math.Abs(m.Qty)),
                COGS = (decimal?)null
            })
            .ToList();

        var revByBrand = new Dictionary<Guid, RevenueAccumulator>();
        foreach (var r in revenueByBrand)
        {
            // The null-brand group from the sale lines is skipped here.
            if (r.BrandId is not Guid brandId) continue;
            // Each accumulator is read, updated and written back, so a brand seen for the first
            // time starts from the default value.
            var acc = revByBrand.GetValueOrDefault(brandId);
            acc.Revenue += r.Revenue;
            acc.ClientQty += r.ClientQty;
            // COGS becomes non-null as soon as any sale line feeds the brand. Movement rows never
            // add to it.
            acc.COGS = (acc.COGS ?? 0m) + r.COGS;
            revByBrand[brandId] = acc;
        }
        foreach (var d in directByBrand)
        {
            var acc = revByBrand.GetValueOrDefault(d.BrandId);
            acc.Revenue += d.Revenue;
            acc.DirectQty += d.DirectQty;
            revByBrand[d.BrandId] = acc;
        }

        var rows = revByBrand
            .Where(kv => nameMap.ContainsKey(kv.Key) && (kv.Value.Revenue + kv.Value.DirectCost) > 0)
            .Select(kv =>
            {
                var rev = kv.Value.Revenue + kv.Value.DirectCost;
                var qty = kv.Value.ClientQty + kv.Value.DirectQty;
                // Cost falls back to DirectCost only when no sale line set COGS. For example,
                // revenue 1000 and cost 600 give gross profit 400 and a margin of 0.4.
                var cogs = kv.Value.COGS ?? kv.Value.DirectCost;
                var gp = rev - cogs;
                return new BrandPerformanceRowDto(
                    kv.Key,
                    nameMap[kv.Key],
                    rev,
                    qty,
                    cogs,
                    gp,
                    rev > 0 ? gp / rev : 0m);
            })
            .OrderByDescending(r => r.Revenue)
            .ToList();

        // Totals cover only the emitted rows, so brands outside the store or with no revenue are
        // left out.
        var totalRev = rows.Sum(r => r.Revenue);
        var totalCogs = rows.Sum(r => r.COGS);
        var totalGp = totalRev - totalCogs;
        var revenueSource = parsedAsDerivedGross
            ? "sales_lines+unknown_brand_stock_room_in+parsed_derived_sales"
            : directByBrand.Count == 0 ? "sales_lines" : "sales_lines+stock_movements";

        // The parsed total is rounded to two places away from zero, so 12.345 becomes 12.35. The
        // unrounded value is passed only when the flag is on.
        return new BrandPerformanceDto(
            rows,
            new BrandPerformancePriceTotalsDto(
                Math.Round(parsedSum, 2, MidpointRounding.AwayFromZero),
                parsedAsDerivedGross ? parsedSum : null,
                parsedAsDerivedGross),
            totalRev,
            totalCogs,
            totalGp,
            totalRev > 0 ? totalGp / totalRev : 0m,
            revenueSource,
            parsedAsDerivedGross);
    }
}
