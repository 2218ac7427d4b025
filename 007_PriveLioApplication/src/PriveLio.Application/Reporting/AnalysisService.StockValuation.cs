/*
 * Values the stock held in balance rows and splits it into sellable and other states. Balances
 * with a nonzero quantity are loaded once, and their products are fetched in one query keyed by
 * id. Everything after that is grouped and summed in memory.
 */
using PriveLio.Application.Identity;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

public sealed partial class AnalysisService
{
    public async Task<StockValuationDto> StockValuationAsync(Actor actor, CancellationToken ct)
    {
        actor.Require(Permissions.StockView);
        actor.Require(Permissions.CostView);
        // SingleAsync throws unless exactly one store settings row exists, so the report stops
        // before reading balances in that case; the row itself is discarded.
        _ = await db.StoreSettings.AsNoTracking().SingleAsync(ct);

        // Only zero-quantity balances are dropped, so negative quantities stay in every total
        // below.
        List<StockBalance> positive = await db.StockBalances.AsNoTracking()
            .Where(b => b.QtyBase != 0m)
            .ToListAsync(ct);

        List<Guid> ids = positive.Select(b => b.ProductId).Distinct().ToList();
        var products = await db.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new
            {
                p.Id, p.Sku, p.Title, p.Variant, p.Category,
                Base = p.Units.Where(u => u.IsBase).Select(u => u.Code).FirstOrDefault(),
            })
            .ToDictionaryAsync(p => p.Id, ct);

        List<StockBalance> normal = positive.Where(b => b.State == StockState.Sellable).ToList();
        // Balances whose product is missing or has no category fall into a group keyed by the
        // empty string; groups are ordered by total value, largest first.
        List<StockGroupDto> byCategory = normal
            .GroupBy(b => products.GetValueOrDefault(b.ProductId)?.Category ?? "")
            .Select(g => new StockGroupDto(g.Key, g.Select(b => b.ProductId).Distinct().Count(),
                UnitQtyDto.Totals(g, b => products.GetValueOrDefault(b.ProductId)?.Base ?? "", b => b.QtyBase), g.Sum(b => b.Value)))
            .OrderByDescending(g => g.Value)
            .ToList();

        // These are the fifteen products with the highest sellable value, with ties ordered by SKU
        // in ordinal order; a product missing from the lookup still appears, with an empty SKU and
        // the title (product).
        List<StockItemValueDto> topItems = normal
            .GroupBy(b => b.ProductId)
            .Select(g =>
            {
                var p = products.GetValueOrDefault(g.Key);
                return new StockItemValueDto(
                    g.Key, p?.Sku ?? "", p?.Title ?? "(product)", p?.Variant ?? "",
                    g.Sum(b => b.QtyBase), g.Sum(b => b.Value), p?.Base ?? "");
            })
            .OrderByDescending(g => g.Value).ThenBy(g => g.Sku, StringComparer.Ordinal)
            .Take(15)
            .ToList();

        decimal availableValue = normal.Sum(b => b.Value);
        // Every non-sellable state counts toward shrinkage, so the total is available plus
        // shrinkage, e.g. 10,000 + 400 = 10,400.
        decimal shrinkageValue = positive.Where(b => b.State != StockState.Sellable).Sum(b => b.Value);

        return new StockValuationDto(
            clock.UtcNow, byCategory, availableValue, shrinkageValue,
            availableValue + shrinkageValue, topItems);
    }
}
