using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

/// <summary>
/// Validation and shaping for the item-list filter — one place the
/// grid and counts agree. "Low stock" compares the
/// on-hand figure against the product's reorder level, so that predicate
/// stays in memory; everything else folds into SQL. Only actual-state
/// bins count as on hand. A filter the server does not recognise is a
/// validation error rather than being silently ignored.
/// </summary>
internal static class ProductFilters
{
    public static readonly IReadOnlyList<string> Kinds = ["goods", "non_stock"];
    public static readonly IReadOnlyList<string> Statuses = ["active", "discontinued"];
    public static readonly IReadOnlyList<string> StockChoices = ["in", "out", "low"];

    public static ProductFilter Validate(ProductFilter? filter)
    {
        var f = filter ?? new ProductFilter(null, null, null, null, null, null, null, null);
        List<KeyValuePair<string, object?>> errors = [];

        if (!string.IsNullOrWhiteSpace(f.Kind) && !Kinds.Contains(f.Kind.Trim().ToLowerInvariant()))
            errors.Add(new("kind", "Choose goods or non-stock."));
        if (!string.IsNullOrWhiteSpace(f.Status) && !Statuses.Contains(f.Status.Trim().ToLowerInvariant()))
            errors.Add(new("status", "Choose active or discontinued."));
        if (!string.IsNullOrWhiteSpace(f.Stock) && !StockChoices.Contains(f.Stock.Trim().ToLowerInvariant()))
            errors.Add(new("stock", "Choose in, out or low."));

        if (errors.Count > 0)
            throw new DomainException("validation.failed",
                "Please correct the highlighted fields.",
                new Dictionary<string, object?>(errors));

        return f with
        {
            Kind = Clean(f.Kind)?.ToLowerInvariant(),
            Status = Clean(f.Status)?.ToLowerInvariant(),
            Stock = Clean(f.Stock)?.ToLowerInvariant(),
            Category = Clean(f.Category),
        };
    }

    public static IQueryable<Product> Apply(IQueryable<Product> query, ProductFilter f)
    {
        if (f.Kind is { } kind)
        {
            var k = kind == "non_stock" ? ProductKind.NonStock : ProductKind.Goods;
            query = query.Where(p => p.Kind == k);
        }

        if (f.BrandId is { } brand) query = query.Where(p => p.BrandId == brand);

        if (f.Category is { } category)
        {
            var c = category.ToLowerInvariant();
            query = query.Where(p => p.Category != null && p.Category.ToLower() == c);
        }

        if (f.Loose is { } loose) query = query.Where(p => p.AllowFractionalBase == loose);

        if (f.Status is { } status)
        {
            var s = status == "discontinued"
                ? ProductStatus.Discontinued
                : ProductStatus.Active;
            query = query.Where(p => p.Status == s);
        }

        // Low-stock needs an actual reorder level — no level, no alert. We
        // can't compare on-hand (a per-product sum) to reorder level in SQL,
        // so that comparison happens in memory.
        if (f.Stock == "low")
        {
            query = query.Where(p => p.ReorderLevelQty != null
                               && p.ReorderLevelQty > 0);
        }

        if (f.NeedsReview is true) query = query.Where(p => p.NeedsReview);

        return query;
    }

    /// <summary>How an on-hand figure should be tested against the stock
    /// choice. Low stock needs a reorder level above zero.</summary>
    public static bool Matches(string stock, decimal onHand, decimal? reorderLevel)
        => stock switch
        {
            "in" => onHand > 0,
            "out" => onHand <= 0,
            "low" => IsLow(onHand, reorderLevel),
            _ => true,
        };

    /// <summary>The stock test to apply: an explicit one, or — inside a single
    /// location — the default "in stock", so a scoped list hides what that
    /// location does not carry.</summary>
    public static string? StockChoice(ProductFilter f)
        => f.Stock ?? (f.LocationId.HasValue ? "in" : null);

    /// <summary>On-hand by product, summed over every non-empty bin — or over
    /// just one location, narrowing to the bins that location owns. Zero
    /// balances are absent rather than carried as noise.</summary>
    public static async Task<Dictionary<Guid, decimal>> SellableAsync(
        IStoreDb db, Guid tenantId, Guid? locationId,
        IReadOnlyCollection<Guid>? productIds, CancellationToken ct)
    {
        var query = db.StockBalances.AsNoTracking()
            .Where(b => b.TenantId == tenantId
                      && b.State == StockState.Sellable && b.QtyBase != 0);

        if (locationId is { } l)
            query = query.Where(b => b.LocationId == l);

        if (productIds is not null)
            query = query.Where(b => productIds.Contains(b.ProductId));

        var rows = await query.Select(b => new { b.ProductId, b.QtyBase }).ToListAsync(ct);
        return rows.GroupBy(r => r.ProductId)
                   .ToDictionary(g => g.Key, g => g.Sum(r => r.QtyBase));
    }

    public static bool IsLow(decimal onHand, decimal? reorderLevel)
        => reorderLevel is > 0 && onHand <= reorderLevel.Value;

    private static string? Clean(string? s) =>
        string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
