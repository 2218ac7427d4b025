/*
 * Lists active, stock-tracked products whose sellable quantity is at or below their reorder level,
 * with each item's net sales over the last 30 days. Candidate products are those with a positive
 * reorder level or positive net sales in the window. Their sellable on-hand, brand names and last
 * purchase are then looked up. Only products that have a reorder level and are at or below it
 * become rows.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

/// <summary>
/// Stock management reports.
/// </summary>
public sealed partial class StockReportService
{
    /// <summary>Tracked items at/below their reorder level, plus the last-30-day sales velocity per
    /// item to prioritise action. STOCK_VIEW.</summary>
    public async Task<LowStockDto> LowStockAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("stock.view");
        var today = _clock.BusinessDate(_clock.UtcNow);
        // From today minus 29 days through today inclusive is a 30-day window; the sold figure is
        // net of returns.
        var sold = await SoldAsync(actor.TenantId, today.AddDays(-29), today, ct);
        var soldIds = sold.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToList();

        var prods = await _db.Products.AsNoTracking()
            .Where(p => p.TenantId == actor.TenantId && (int)p.Status == (int)ProductStatus.Active && (int)p.Kind != (int)ProductKind.NonStock
                     && (p.ReorderLevelQty != null && p.ReorderLevelQty > 0m || soldIds.Contains(p.Id)))
            .Select(p => new { p.Id, p.Sku, p.Title, p.Variant, p.BrandId, p.ReorderLevelQty,
                               p.RestockQty, p.AllowFractionalBase, Base = p.Units.Where(u => u.IsBase).Select(u => u.Code).First() })
            .ToListAsync(ct);
        // A product with no entry in the on-hand result counts as 0 through GetValueOrDefault, so
        // it is treated as at or below any non-negative level.
        var onHand = await Catalog.ProductFilters.SellableAsync(_db, actor.TenantId, null, prods.Select(p => p.Id).ToList(), ct);
        var brands = await BrandsAsync(actor.TenantId, ct);
        // A product picked only for its sales but with no reorder level is dropped here, because
        // the pattern needs a non-null level. A level of 0 still matches when on hand is 0 or
        // less.
        var rows = prods.Select(x => (p: x, oh: onHand.GetValueOrDefault(x.Id), s30: sold.GetValueOrDefault(x.Id)))
                        .Where(x => x.p.ReorderLevelQty is { } rl && x.oh <= rl).ToList();
        var last = await Catalog.ProductPageService.LastPurchasesAsync(_db, actor.TenantId, rows.Select(x => x.p.Id).ToList(), ct);

        var items = rows.Select(x => new LowStockRowDto(
            x.p.Id, x.p.Sku, x.p.Title, x.p.Variant ?? "",
            (x.p.BrandId is { } bid ? brands.GetValueOrDefault(bid) : null) ?? "", x.p.Base,
            x.oh, x.p.ReorderLevelQty, x.s30, x.p.RestockQty ?? 0m,
            last.GetValueOrDefault(x.p.Id)?.Supplier ?? "", last.GetValueOrDefault(x.p.Id)?.CostPerBase,
            last.GetValueOrDefault(x.p.Id)?.On))
            .OrderBy(r => r.OnHand).ThenBy(r => r.Brand).ThenBy(r => r.Title).ToList();
        // Rows with positive on-hand count as low and the rest as out. The suggested total adds
        // only positive suggestions.
        return new LowStockDto(today, items, items.Count(r => r.OnHand > 0),
            items.Count(r => r.OnHand <= 0), items.Where(r => r.Suggested is > 0).Sum(r => r.Suggested));
    }
}
