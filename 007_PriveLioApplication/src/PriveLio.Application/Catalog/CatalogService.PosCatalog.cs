/*
 * Builds point-of-sale product summaries for a list of product ids, returned in the caller's
 * order. It loads the store settings, the tenant's matching products with units, barcodes and
 * prices, stock at the settings' default location, a second sellable figure fetched with a null
 * location, and brand names. It then builds one DTO per product found. Prices are resolved for the
 * business date taken from the clock's current UTC time.
 */
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

/// <summary>
/// The POS-facing shape of the catalog: sellable products carrying their resolved prices and on-hand stock.
///
/// Two things are computed per product rather than taken from the entity:
///   • the price — the effective price for the business date and the actor's brand.
///   • the on-hand quantity — from the store's default location.
/// </summary>
public sealed partial class CatalogService
{
    public async Task<IReadOnlyList<ProductSummaryDto>> SummariesAsync(Actor actor, IReadOnlyList<Guid> ids, CancellationToken ct = default)
    {
        // An empty id list returns at once, so no queries run.
        if (ids.Count == 0)
            return Array.Empty<ProductSummaryDto>();

        // SingleAsync throws unless exactly one settings row exists.
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);

        // Unknown ids and ids belonging to another tenant are dropped silently, so the result can
        // be shorter than ids.
        var products = await _db.Products
            .AsNoTracking()
            .Include(p => p.Units)
            .Include(p => p.Barcodes)
            .Include(p => p.Prices)
            .Where(p => p.TenantId == actor.TenantId && ids.Contains(p.Id))
            .ToListAsync(ct);

        var balances = await ShopFloor.SellableAsync(_db, settings.DefaultLocationId, ids, ct);

        var everywhere = await ProductFilters.SellableAsync(_db, actor.TenantId, null, ids, ct);

        var brandIds = products.Where(p => p.BrandId is not null).Select(p => p.BrandId!.Value).Distinct().ToList();
        var brands = await _db.Brands
            .AsNoTracking()
            .Where(x => brandIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        var today = _clock.BusinessDate(_clock.UtcNow);
        // Maps each id to its position. ToDictionary throws on duplicate ids. For ids [B, A], B
        // maps to 0 and A to 1, so the products come out as B, then A.
        var order = ids.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);

        // A product with no balance row shows 0. A brand missing from the lookup gives a null
        // name.
        return products
            .OrderBy(p => order.GetValueOrDefault(p.Id))
            .Select(p => new ProductSummaryDto(
                p.Id,
                p.Sku,
                (ProductKindDto)(int)p.Kind,
                p.Title,
                p.Variant,
                p.UrduName,
                p.BrandId is null ? null : brands.GetValueOrDefault(p.BrandId.Value),
                p.Category,
                p.Status.ToString().ToLowerInvariant(),
                p.BaseUnit.Code,
                balances.GetValueOrDefault(p.Id)?.QtyBase ?? 0m,
                Current(p, p.BaseUnit.Id, PriceTier.Retail, today),
                p.Units.OrderBy(u => u.SortOrder).Select(u => ToUnitDto(p, u, today)).ToList(),
                p.ReorderLevelQty,
                everywhere.GetValueOrDefault(p.Id),
                p.AllowFractionalBase,
                p.TrackExpiry,
                p.NeedsReview,
                p.RestockQty
            ))
            .ToList();
    }
}
