using PriveLio.Application.Identity;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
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
        _ = await hbm.StoreSettings.AsNoTracking().SingleAsync(ct);

        List<StockBalance> positive = await hbm.StockBalances.AsNoTracking()
            .Where(b => b.QtyBase != 0m)
            .ToListAsync(ct);

        List<Guid> ids = positive.Select(b => b.ProductId).Distinct().ToList();
        var products = await hbm.Products.AsNoTracking()
            .Where(p => ids.Contains(p.Id))
            .Select(p => new
            {
                p.Id, p.Sku, p.Title, p.Variant, p.Category,
                Base = p.Units.Where(u => u.IsBase).Select(u => u.Code).FirstOrDefault(),
            })
            .ToDictionaryAsync(p => p.Id, ct);

        List<StockBalance> normal = positive.Where(b => b.State == StockState.Normal).ToList();
        List<StockGroupDto> byCategory = normal
            .GroupBy(b => products.GetValueOrDefault(b.ProductId)?.Category ?? "")
            .Select(g => new StockGroupDto(g.Key, g.Sum(b => b.Value)))
            .OrderByDescending(g => g.Value)
            .ToList();

        List<StockItemValueDto> topItems = normal
            .GroupBy(b => b.ProductId)
            .Select(g =>
            {
                var p = products.GetValueOrDefault(g.Key);
                return new StockItemValueDto(
                    g.Key, p?.Sku ?? "",
                    AnalysisView.Label(p?.Title ?? "(product)", p?.Variant),
                    p?.Category,
                    g.Sum(b => b.QtyBase), p?.Base ?? "", g.Sum(b => b.Value));
            })
            .OrderByDescending(g => g.Value).ThenBy(g => g.Sku, StringComparer.Ordinal)
            .Take(15)
            .ToList();

        decimal availableValue = normal.Sum(b => b.Value);
        decimal shrinkageValue = positive.Where(b => b.State != StockState.Normal).Sum(b => b.Value);

        return new StockValuationDto(
            hbn.UtcNow, byCategory, availableValue, shrinkageValue,
            availableValue + shrinkageValue, topItems);
    }
}
