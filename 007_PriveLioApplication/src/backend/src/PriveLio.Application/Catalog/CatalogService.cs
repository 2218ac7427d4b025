using PriveLio.Contracts.V1;
using PriveLio.Domain;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

public sealed partial class CatalogService
{
    public async Task<IReadOnlyList<object>> UnitsAsync(Actor actor, CancellationToken ct)
    {
        var units = await Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.ToListAsync(_db.UnitsOfMeasure
            .Where(u => u.TenantId == actor.TenantId).OrderBy(u => u.Name), ct);
        return units.Select(u => (object)new { u.Id, u.Code, u.Name }).ToList();
    }

    // Catalog search heroes (invariant 3). Text search goes through the pluggable adapter
    // (invariant 6); the authoritative rows still load here under RLS (invariant 2 unchanged).
    private async Task<List<Guid>> MatchIdsAsync(Actor actor, PriveLio.Contracts.V1.ProductFilter f, string? q, CancellationToken ct)
    {
        var baseQuery = _db.Products.AsNoTracking().Where(p => p.TenantId == actor.TenantId);
        var filtered = ProductFilters.Apply(baseQuery, f);
        List<(Guid Id, decimal? ReorderLevelQty)> cands;

        if (!string.IsNullOrWhiteSpace(q))
        {
            var ranked = (await _search.SearchAsync(actor.TenantId, q, 500, ct)).ToList();
            var allowed = await filtered.Where(p => ranked.Contains(p.Id))
                .Select(p => new { p.Id, p.ReorderLevelQty }).ToListAsync(ct);
            var allowedMap = allowed.ToDictionary(p => p.Id, p => p.ReorderLevelQty);
            cands = ranked.Where(allowedMap.ContainsKey)
                .Select(c => (c, allowedMap[c]))
                .ToList();
        }
        else
        {
            var ordered = filtered.OrderBy(p => p.Title).ThenBy(p => p.Sku);
            var rows = await ordered.Select(p => new { p.Id, p.ReorderLevelQty }).ToListAsync(ct);
            cands = rows.Select(p => (p.Id, p.ReorderLevelQty)).ToList();
        }

        var stock = ProductFilters.StockChoice(f);
        if (stock is null) return cands.Select(c => c.Id).ToList();

        var sellable = await ProductFilters.SellableAsync(_db, actor.TenantId, f.LocationId,
            stock == "in" ? null : cands.Select(c => c.Id).ToList(), ct);
        return cands.Where(c => ProductFilters.Matches(stock, sellable.GetValueOrDefault(c.Id), c.ReorderLevelQty))
            .Select(c => c.Id).ToList();
    }
}
