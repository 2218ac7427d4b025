/*
 * Builds the per-brand performance table for a date range from one tenant's posted purchase
 * receipts, posted sales, sale returns and supplier returns, plus current stock balances. Each
 * stream is loaded in full as a flat list of product-level lines. Every line is then mapped to a
 * brand name through an in-memory product lookup, and the lists are filtered and summed per name.
 * Quantities are grouped by base unit, looked up once for all products through BaseUnitsAsync.
 */
using System.Data;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

// Insight / analytics reports. Pure query projections over the
// movement streams — read-only (no audit, no idempotency).
public sealed partial class AnalysisService
{
    /// <summary>
    /// Both range ends are inclusive business dates for the four document streams; the on-hand
    /// figure ignores the range.
    /// </summary>
    public async Task<BrandPerformanceDto> BrandPerformanceAsync(
        Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        actor.Require("reports.view");

        // brand name per id (tenant-scoped brands).
        var brands = await db.Brands.AsNoTracking()
            .Where(p => p.TenantId == actor.TenantId)
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        // product → brand name, tenant-scoped products that have a brand.
        var productBrand = await db.Products.AsNoTracking()
            .Where(p => p.TenantId == actor.TenantId && p.BrandId != null)
            .Select(p => new { Id = p.Id, BrandId = p.BrandId })
            .ToDictionaryAsync(p => p.Id, p => brands.TryGetValue(p.BrandId!.Value, out var nm) ? nm! : "Unbranded", ct);
        // Rows are keyed by brand name, not brand id, so two brands with the same name merge into
        // one row. Products with no brand, or whose brand id is missing from the tenant's brands,
        // all fall into Unbranded.
        string BrandNameOf(Guid productId) => productBrand.TryGetValue(productId, out var name) ? name : "Unbranded";

        // received (posted purchase receipts in range): BaseQty, Net per line
        var received = await (from l in db.PurchaseReceiptLines.AsNoTracking()
                              join r in db.PurchaseReceipts.AsNoTracking() on l.ReceiptId equals r.Id
                              where r.TenantId == actor.TenantId && (int)r.Status == (int)DocumentStatus.Posted
                                    && r.BusinessDate >= @from && r.BusinessDate <= to
                              select new { l.ProductId, l.BaseQty, l.Net }).ToListAsync(ct);

        // sold (posted sales in range): BaseQty, Net, Cost per line
        var sold = await (from l in db.SaleLines.AsNoTracking()
                          join s in db.Sales.AsNoTracking() on l.SaleId equals s.Id
                          where (int)s.Status == (int)DocumentStatus.Posted && s.TenantId == actor.TenantId
                                && s.BusinessDate >= @from && s.BusinessDate <= to
                          select new { l.ProductId, l.BaseQty, l.Net, l.Cost }).ToListAsync(ct);

        // returned (sale returns in range): BaseQty, Net, Cost
        var returned = await (from l in db.SaleReturnLines.AsNoTracking()
                              join r in db.SaleReturns.AsNoTracking() on l.ReturnId equals r.Id
                              where r.TenantId == actor.TenantId
                                    && r.BusinessDate >= @from && r.BusinessDate <= to
                              select new { l.ProductId, l.BaseQty, l.Net, l.Cost }).ToListAsync(ct);

        // sent back (supplier returns in range): BaseQty, ClaimAmount
        var sentBack = await (from l in db.SupplierReturnLines.AsNoTracking()
                              join r in db.SupplierReturns.AsNoTracking() on l.ReturnId equals r.Id
                              where r.TenantId == actor.TenantId
                                    && r.BusinessDate >= @from && r.BusinessDate <= to
                              select new { l.ProductId, l.BaseQty, l.ClaimAmount }).ToListAsync(ct);

        // on-hand stock by product (current balance, not range-limited)
        _ = await db.StoreSettings.AsNoTracking().SingleAsync(ct); // ensure singleton exists
        // Stock balances carry no tenant filter of their own; the join to Products keeps only the
        // actor's tenant's products.
        var onHand = await (from b in db.StockBalances.AsNoTracking()
                            join p in db.Products.AsNoTracking() on b.ProductId equals p.Id
                            where p.TenantId == actor.TenantId
                            select new { b.ProductId, b.QtyBase }).ToListAsync(ct);

        // Base unit name per product.
        var units = await BaseUnitsAsync(null, ct);

        // The row set comes from received, sold and sent-back lines only, so a brand whose only
        // activity is customer returns or stock on hand gets no row.
        var byBrand = received.Select(r => BrandNameOf(r.ProductId))
            .Concat(sold.Select(r => BrandNameOf(r.ProductId)))
            .Concat(sentBack.Select(r => BrandNameOf(r.ProductId))).Distinct();

        var rows = byBrand.Select(brand =>
        {
            // These Where calls are deferred, so each Sum below walks the whole stream again and
            // re-runs the brand lookup per line.
            var rcv = received.Where(r => BrandNameOf(r.ProductId) == brand);
            var sld = sold.Where(r => BrandNameOf(r.ProductId) == brand);
            var ret = returned.Where(r => BrandNameOf(r.ProductId) == brand);
            var sbk = sentBack.Where(r => BrandNameOf(r.ProductId) == brand);
            var oh = onHand.Where(b => BrandNameOf(b.ProductId) == brand);

            decimal receivedQty = rcv.Sum(r => r.BaseQty);
            decimal receivedValue = rcv.Sum(r => r.Net);
            decimal soldQty = sld.Sum(r => r.BaseQty);
            decimal soldValue = sld.Sum(r => r.Net);
            decimal soldCost = sld.Sum(r => r.Cost);
            decimal returnedQty = ret.Sum(r => r.BaseQty);
            decimal returnedValue = ret.Sum(r => r.Net);
            decimal returnedCost = ret.Sum(r => r.Cost);
            decimal sentBackQty = sbk.Sum(r => r.BaseQty);
            decimal sentBackClaim = sbk.Sum(r => r.ClaimAmount);
            decimal onHandQty = oh.Sum(b => b.QtyBase);

            string unitBase = sld.Select(r => units.GetValueOrDefault(r.ProductId, "Unit")).FirstOrDefault()
                ?? rcv.Select(r => units.GetValueOrDefault(r.ProductId, "Unit")).FirstOrDefault()
                ?? "Unit";
            // Customer returns are netted against sales. For example, 120 sold and 20 returned
            // gives netQty 100; sold value 1200 less 200 returned gives netSales 1000; sold cost
            // 800 less returned cost 150 gives cogb 650 and margin 350.
            decimal netQty = soldQty - returnedQty;
            decimal netSales = soldValue - returnedValue;
            decimal cogb = soldCost - returnedCost;
            decimal margin = netSales - cogb;
            decimal gpPct = netSales == 0 ? 0 : decimal.Round(margin / netSales * 100m, 2);
            string unitOf(Guid productId) => units.GetValueOrDefault(productId, "Unit");
            // Sold quantities are grouped per unit with each return added as a negative quantity,
            // so the per-unit totals are net of returns. Sell-through is netQty over receivedQty
            // as a percentage, rounded to two places: 100 net against 400 received gives 25.00. It
            // is null when nothing was received, which also avoids a division by zero.
            return new BrandPerformanceRowDto(brand,
                UnitQtyDto.Totals(rcv, r => unitOf(r.ProductId), r => r.BaseQty), receivedValue,
                UnitQtyDto.Totals(sld.Select(r => (r.ProductId, r.BaseQty)).Concat(ret.Select(r => (r.ProductId, BaseQty: -r.BaseQty))), r => unitOf(r.ProductId), r => r.BaseQty),
                netSales, cogb, margin, receivedQty == 0 ? null : decimal.Round(netQty / receivedQty * 100m, 2),
                UnitQtyDto.Totals(sbk, r => unitOf(r.ProductId), r => r.BaseQty), sentBackClaim,
                UnitQtyDto.Totals(oh, b => unitOf(b.ProductId), b => b.QtyBase));
        }).OrderByDescending(r => r.NetSales).ToList();

        // Rows are sorted by net sales, highest first, and the range is echoed back as given.
        return new BrandPerformanceDto(from, to, rows);
    }
}
