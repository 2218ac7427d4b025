/*
 * Counts active products with a positive reorder level whose sellable quantity is at or below that
 * level.
 */
using PriveLio.Application.Catalog;
using PriveLio.Domain.Catalog;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

// Stock analytics: near-expiry, expired, reorder watch-list.
public sealed partial class StockReportService
{
    public static async Task<int> BelowReorderLevelAsync(IStoreDb db, Guid tenantId, CancellationToken ct)
    {
        var all = await db.Products.AsNoTracking()
            .Where(p => p.TenantId == tenantId && p.Status == ProductStatus.Active
                     && p.ReorderLevelQty != null && p.ReorderLevelQty > 0)
            .Select(p => new { p.Id, p.ReorderLevelQty })
            .ToListAsync(ct);
        if (all.Count == 0) return 0;
        var onHand = await ProductFilters.SellableAsync(db, tenantId, null, all.Select(l => l.Id).ToList(), ct);
        // A product with no on-hand entry counts as zero; a reorder level of 10 with 10 on hand is
        // counted, and 11 on hand is not.
        return all.Count(l => (onHand.TryGetValue(l.Id, out var qty) ? qty : 0m) <= l.ReorderLevelQty);
    }
}
