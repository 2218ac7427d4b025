/*
 * Builds an expiry report for one tenant's expiry-tracked goods. It loads the products, then their
 * sellable lots with positive quantity, then all location names, and groups the lots in memory per
 * product. Dated lots become rows keyed by expiry date and batch, while quantity with no expiry
 * date is totalled per product into a second list.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

public sealed partial class StockReportService
{
    /// <summary>On-hand stock of expiry-tracked products: one row per expiry date and batch,
    /// plus the undated on-hand quantity per product.</summary>
    public static async Task<(List<NearExpiryRowDto> Rows, List<NearExpiryUnknownDto> Unknown)> ExpiryBatchesAsync(
        IStoreDb db, Guid tenantId, DateOnly today, CancellationToken ct)
    {
        var products = await db.Products.AsNoTracking()
            .Where(p => p.TenantId == tenantId && p.TrackExpiry && p.Kind == ProductKind.Goods)
            .Select(p => new
            {
                p.Id, p.Sku, p.Title, p.Variant,
                Base = p.Units.Where(u => u.IsBase).Select(u => u.Code).First(),
            })
            .ToListAsync(ct);
        // With no products there are no lot IDs to filter on, so both empty lists are returned
        // before any further query.
        if (products.Count == 0)
            return (new List<NearExpiryRowDto>(), new List<NearExpiryUnknownDto>());

        var ids = products.Select(p => p.Id).ToList();
        var lots = await db.StockLots.AsNoTracking()
            .Where(l => ids.Contains(l.ProductId) && l.State == StockState.Sellable && l.QtyBase > 0m)
            .ToListAsync(ct);

        // Location names are fetched once, not once per row.
        var places = await db.Locations.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        var rows = new List<NearExpiryRowDto>();
        var unknown = new List<NearExpiryUnknownDto>();
        foreach (var p in products)
        {
            // The lots list holds every product's lots, so each product picks out its own here.
            var own = lots.Where(l => l.ProductId == p.Id).ToList();

            // One row per expiry date and batch; the earliest lot supplies the source number.
            foreach (var g in own.Where(l => l.ExpiryDate != null)
                         .GroupBy(l => (l.ExpiryDate!.Value, l.BatchNo ?? string.Empty)))
            {
                var first = g.OrderBy(l => l.FirstReceivedOn).ThenBy(l => l.CreatedAtUtc).First();
                // Spread is set only when two or more lots share a group: one name per lot, sorted
                // and joined, with a missing location giving an empty name.
                var spread = g.Count() <= 1
                    ? null
                    : string.Join(" · ", g.OrderBy(l => places.GetValueOrDefault(l.LocationId) ?? string.Empty)
                        .Select(l => places.GetValueOrDefault(l.LocationId) ?? string.Empty));
                rows.Add(new NearExpiryRowDto(
                    p.Id, p.Sku, p.Title, p.Variant, p.Base,
                    g.Key.Item1,
                    g.Key.Item1.DayNumber - today.DayNumber,
                    g.Sum(l => l.QtyBase),
                    first.FirstSourceNumber ?? string.Empty,
                    g.Key.Item2,
                    spread));
            }

            var undated = own.Where(l => l.ExpiryDate == null).Sum(l => l.QtyBase);
            // A product whose lots are all dated gets no entry in this list.
            if (undated > 0m)
                unknown.Add(new NearExpiryUnknownDto(p.Id, p.Sku, p.Title, p.Variant, p.Base, undated));
        }

        return (rows, unknown);
    }
}
