/*
 * Builds per-product sales rows for a period from three sources: posted sale lines, return lines
 * and posted later-charge lines with a nonzero cost-of-sales amount. The union of their product
 * ids decides which rows exist, and product, brand and base-unit lookups label each row. Rows are
 * sorted by net quantity, then net sales, then title. Only the first take rows are returned, but
 * the totals cover every row.
 */
using Microsoft.EntityFrameworkCore;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;

namespace PriveLio.Application.Reporting;

public sealed partial class AnalysisService
{
    /// <summary>
    /// Title-level sales for a period: qty and net from closed POS sales, net of returns,
    /// less the title's share of posted later-invoice charges.
    /// </summary>
    public async Task<SalesByTitleDto> SalesByTitleAsync(Actor actor, DateOnly from, DateOnly to, int take, CancellationToken ct)
    {
        actor.Require("reports.view");
        Period(from, to);

        // SaleId is kept so each product's distinct bill count can be taken later.
        var sold = await db.SaleLines.AsNoTracking()
            .Join(db.Sales.AsNoTracking().Where(s => s.Status == DocumentStatus.Posted && s.TenantId == actor.TenantId && s.BusinessDate >= from && s.BusinessDate <= to),
                l => l.SaleId, s => s.Id, (l, s) => new { l.ProductId, l.SaleId, l.BaseQty, l.Net, l.Cost })
            .ToListAsync(ct);
        // Returns are filtered by their own business date, so a return in this period reduces this
        // period's figures even if the sale was earlier.
        var returned = await db.SaleReturnLines.AsNoTracking()
            .Join(db.SaleReturns.AsNoTracking().Where(r => r.TenantId == actor.TenantId && r.BusinessDate >= from && r.BusinessDate <= to),
                l => l.ReturnId, r => r.Id, (l, r) => new { l.ProductId, l.BaseQty, l.Net, l.Cost })
            .ToListAsync(ct);
        var laterCharges = await db.PurchaseLaterChargeLines.AsNoTracking()
            .Join(db.PurchaseLaterCharges.AsNoTracking()
                .Where(c => c.TenantId == actor.TenantId && c.Status == DocumentStatus.Posted && c.BusinessDate >= from && c.BusinessDate <= to),
                l => l.ChargeId, c => c.Id, (l, c) => new { l.ProductId, l.ToCostOfSales })
            .ToListAsync(ct);
        laterCharges = laterCharges.Where(x => x.ToCostOfSales != 0m).ToList();        // never a 0-value row, as the books note nothing zero

        // A product with only a return or a charge still gets a row, for example one with negative
        // quantity.
        var ids = sold.Select(x => x.ProductId).Concat(returned.Select(x => x.ProductId)).Concat(laterCharges.Select(x => x.ProductId)).Distinct().ToList();
        // A product that is not found gets an empty SKU and its id as the title.
        var products = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id)).ToDictionaryAsync(p => p.Id, ct);
        var brands = await db.Brands.AsNoTracking().Where(p => p.TenantId == actor.TenantId).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var units = await BaseUnitsAsync(ids, ct);

        var rows = ids.Select(id =>
        {
            // Each sum scans the full lists once per product id.
            decimal qty = sold.Where(x => x.ProductId == id).Sum(x => x.BaseQty);
            decimal net = sold.Where(x => x.ProductId == id).Sum(x => x.Net);
            decimal cost = sold.Where(x => x.ProductId == id).Sum(x => x.Cost);
            decimal retQty = returned.Where(x => x.ProductId == id).Sum(x => x.BaseQty);
            decimal retNet = returned.Where(x => x.ProductId == id).Sum(x => x.Net);
            decimal retCost = returned.Where(x => x.ProductId == id).Sum(x => x.Cost);
            decimal charge = laterCharges.Where(x => x.ProductId == id).Sum(x => x.ToCostOfSales);
            var p = products.TryGetValue(id, out Product? prod) ? prod : null;
            // Gross profit = (net - retNet) - (cost - retCost) - charge: net 500, retNet 50, cost
            // 300, retCost 30 and charge 20 give 450 - 270 - 20 = 160.
            return new TitleSalesRowDto(
                id, p?.Sku ?? "", p?.Title ?? id.ToString(), p?.Variant ?? "",
                p is { BrandId: { } brandId } && brands.TryGetValue(brandId, out string? br) ? br : "",
                qty - retQty, net - retNet, cost - retCost + charge, (net - retNet) - (cost - retCost) - charge,
                sold.Where(x => x.ProductId == id).Select(x => x.SaleId).Distinct().Count(),
                units.TryGetValue(id, out string? u) ? u : "", p?.UrduName);
        })
        .OrderByDescending(x => x.QtySold).ThenByDescending(x => x.NetSales).ThenBy(x => x.Title).ToList();

        // take is clamped, so 0 becomes 1 and 1000 becomes 500; the totals below still sum all
        // rows, not only the taken ones.
        var taken = rows.Take(Math.Clamp(take, 1, 500)).ToList();
        return new SalesByTitleDto(from, to, taken, rows.Sum(x => x.NetSales), rows.Sum(x => x.GrossProfit));
    }
}
