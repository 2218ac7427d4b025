using PriveLio.Domain.Inventory;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Common;
namespace PriveLio.Application.Reporting;

using Microsoft.EntityFrameworkCore;
using PriveLio.Application.Catalog;
using PriveLio.Contracts.V1;

/// <summary>
/// Read-only operational reports.
/// </summary>
/// <remarks>
/// Stock on hand is the sum of <see cref="StockBalance.QtyBase"/> per product and state.
/// </remarks>
public sealed partial class ReportService
{
    /// <param name="page">1-based; values below 1 read as the first page.</param>
    /// <param name="pageSize">Clamped to 1…500 so a caller can neither ask for zero rows nor pull the whole table in one response.</param>
    private async Task<Paged<StockBalanceDto>> StockCoreAsync(Actor actor, string? q,
        int page, int pageSize, CancellationToken ct, ProductFilter? filter)
    {
        actor.Require("stock.view");

        pageSize = Math.Clamp(pageSize, 1, 500);
        page = Math.Max(1, page);

        var opts = ProductFilters.Validate(filter ?? new ProductFilter());

        // Services hold no stock, so they never appear here.
        var products = _db.Products.AsNoTracking()
            .Where(p => p.TenantId == actor.TenantId && p.Kind != ProductKind.NonStock);
        products = ProductFilters.Apply(products, opts);

        // Case-insensitive search on title or SKU.
        if (!string.IsNullOrWhiteSpace(q))
        {
            var term = q.Trim().ToLower();
            products = products.Where(p =>
                p.Title.ToLower().Contains(term) || p.Sku.ToLower().Contains(term));
        }

        var balances = _db.StockBalances.AsNoTracking()
            .Where(b => b.TenantId == actor.TenantId && (b.QtyBase != 0 || b.Value != 0));
        if (opts.LocationId is { } only)
            balances = balances.Where(b => b.LocationId == only);

        // Buckets stay split per state; a damaged balance is not sellable.
        var grouped = await balances
            .Join(products, b => b.ProductId, p => p.Id, (b, p) => new StockRow(
                b.ProductId, b.LocationId, b.State,
                b.QtyBase, b.Value, p.Title, p.Sku))
            .ToListAsync(ct);

        // The in/out choice filters on the sellable total per product.
        var choice = ProductFilters.StockChoice(opts);
        if (choice is not null)
        {
            var onHand = grouped
                .Where(r => r.State == StockState.Sellable)
                .GroupBy(r => r.ProductId)
                .ToDictionary(g => g.Key, g => g.Sum(r => r.QtyBase));

            if (choice is "in")
            {
                grouped = grouped
                    .Where(r => onHand.TryGetValue(r.ProductId, out var q) && q > 0)
                    .ToList();
            }
            else
            {
                // "Out" covers every matching line without a positive sellable
                // total, including lines that never held stock, so the operator
                // sees what needs ordering.
                var amended = (await products
                    .Select(p => new { p.Id, p.Title, p.Sku, p.ReorderLevelQty })
                    .ToListAsync(ct))
                    .Where(c => !onHand.TryGetValue(c.Id, out var qty) || qty <= 0)
                    .ToList();

                var halted = amended.Select(c => c.Id).ToHashSet();

                // Keep only the rows of those lines; a line left without a
                // sellable row gets a zero one so it still shows.
                grouped = grouped
                    .Where(r => halted.Contains(r.ProductId))
                    .ToList();

                var withSellable = grouped
                    .Where(r => r.State == StockState.Sellable)
                    .Select(r => r.ProductId)
                    .ToHashSet();

                grouped.AddRange(amended
                    .Where(c => !withSellable.Contains(c.Id))
                    .Select(c => new StockRow(
                        c.Id, opts.LocationId ?? Guid.Empty, StockState.Sellable, 0, 0, c.Title, c.Sku)));
            }
        }

        // Page in memory over (product, state) pairs, ordered by title and SKU
        // so a product's buckets sit next to each other.
        var state = grouped
            .GroupBy(x => (x.ProductId, x.State))
            .OrderBy(g => g.First().Title)
            .ThenBy(g => g.First().Sku);

        var pairs = state
            .ThenBy(g => g.Key.State)
            .ToList();

        var pageRows = pairs
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToList();

        var pageIds = pageRows.Select(g => g.Key.ProductId).Distinct().ToList();

        // One round trip for the whole page rather than one per row. The ids
        // come from the tenant-filtered product query.
        var products2 = await _db.Products.AsNoTracking()
            .Where(p => pageIds.Contains(p.Id))
            .Select(p => new
            {
                p.Id, p.Sku, p.Title, p.Variant, p.UrduName, p.ReorderLevelQty,
                Base = p.Units.Where(u => u.IsBase).Select(u => u.Code).First()
            })
            .ToDictionaryAsync(p => p.Id, ct);

        var places = await _db.Locations.AsNoTracking()
            .Where(l => l.BranchId == actor.BranchId)
            .ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        // The default sales location, read once rather than per row.
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var shopFloor = settings.DefaultLocationId;

        var dtos = pageRows.Select(g =>
        {
            var pE = products2[g.Key.ProductId];

            var location = g.Select(r => r.LocationId).Distinct().Count() == 1
                ? g.First().LocationId
                : Guid.Empty;

            decimal qty = g.Sum(r => r.QtyBase), value = g.Sum(r => r.Value);
            return new StockBalanceDto(
                g.Key.ProductId,
                pE.Sku,
                pE.Title,
                pE.Variant ?? string.Empty,
                pE.Base,
                (StockStateDto)g.Key.State,
                qty,
                value,
                qty == 0 ? 0m : Money.Round(value / qty),
                places.TryGetValue(location, out var lname) ? lname : null,
                pE.ReorderLevelQty,
                location,
                pE.UrduName);
        }).ToList();

        return new Paged<StockBalanceDto>(dtos, page, pageSize, pairs.Count);
    }
}
