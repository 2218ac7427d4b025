/*
 * Builds product snapshot payloads and queues them to the outbox as "product.upserted" events.
 * QueueAsync checks the store is set up for cloud publishing, saves pending changes, loads the
 * requested products with units, prices, barcodes and brand names, and fetches pricing once
 * through PricingAsync. Build then turns each product plus the shared PricingLookup into an
 * anonymous object with sorted nested lists. The clock's business date decides which prices and
 * promotions count as current.
 */
namespace PriveLio.Application.Catalog;

using Microsoft.EntityFrameworkCore;
using PriveLio.Application;
using PriveLio.Application.Posting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Store;

public sealed class CatalogSnapshots(IStoreDb db, Outbox outbox, IClock clock)
{
    public const string EventType = "product.upserted";

    /// <summary>
    /// A null productIds loads rows for every product of the tenant, otherwise only the listed
    /// ones. Results are grouped into lookups keyed by product id, so Build can index them per
    /// product, and a product with no rows gets an empty sequence.
    /// </summary>
    public async Task<PricingLookup> PricingAsync(Guid tenantId, IReadOnlyCollection<Guid>? productIds, CancellationToken ct)
    {
        var breaks = await db.QuantityBreaks.AsNoTracking()
            .Where(b => b.TenantId == tenantId && (productIds == null || productIds.Contains(b.ProductId)))
            .ToListAsync(ct);
        // Price list items are filtered by product id only; this query has no tenant condition.
        var items = await db.PriceListItems.AsNoTracking()
            .Where(i => productIds == null || productIds.Contains(i.ProductId))
            .ToListAsync(ct);
        var today = clock.BusinessDate(clock.UtcNow);
        // Only product-scoped, active promotions that have not yet ended are loaded; ones not yet
        // started are kept and later marked "scheduled" by Build.
        var promotions = await db.Promotions.AsNoTracking().Include(p => p.Products)
            .Where(p => p.TenantId == tenantId && p.Scope == PromotionScope.Products && p.IsActive && p.EndsOn >= today)
            .ToListAsync(ct);

        return new PricingLookup(
            breaks.ToLookup(b => b.ProductId),
            items.ToLookup(i => i.ProductId),
            promotions.SelectMany(p => p.Products.Where(x => productIds == null || productIds.Contains(x.ProductId))
                .Select(x => (x.ProductId, p))).ToLookup(x => x.ProductId, x => x.p));
    }

    public sealed record PricingLookup(
        ILookup<Guid, QuantityBreak> Breaks,
        ILookup<Guid, PriceListItem> ListItems,
        ILookup<Guid, Promotion> Promotions);

    // Every column is the one Resolver / Unit / PriceList / Promotion reads - no
    // defaults, nothing invented. Barcodes stay on the unit (one row per (code,
    // unit)); the engine works at unit scope and needs no cross-unit barcode data.
    public object Build(PriveLio.Domain.Catalog.Product p, string? brandName, PricingLookup pricing)
    {
        var today = clock.BusinessDate(clock.UtcNow);
        var units = p.Units.OrderBy(u => u.SortOrder).ToList();
        // Maps unit id to unit code for labelling and ordering pricing rows; a row on a unit not
        // in this product gets a null code.
        var codes = units.ToDictionary(u => u.Id, u => u.Code);
        // Picks the price in effect today for one unit and tier, preferring the latest
        // EffectiveFrom and then the most recently created row. For example, retail prices
        // starting on the 1st and the 10th with no end date, read on the 12th, give the 10th's
        // price; with none in effect the result is null.
        decimal? Tier(Guid unitId, PriveLio.Domain.Catalog.PriceTier tier) => p.Prices
            .Where(x => x.ProductUnitId == unitId && x.Tier == tier &&
                        x.EffectiveFrom <= today && (x.EffectiveTo == null || x.EffectiveTo >= today))
            .OrderByDescending(x => x.EffectiveFrom).ThenByDescending(x => x.CreatedAtUtc)
            .Select(x => (decimal?)x.Price).FirstOrDefault();

        return new
        {
            p.Id,
            p.Sku,
            p.Version,
            kind = p.Kind == PriveLio.Domain.Catalog.ProductKind.NonStock ? "non_stock" : "goods",
            p.Title,
            p.Variant,
            p.UrduName,
            p.SearchNames,
            brand = brandName,
            p.Category,
            status = p.Status.ToString().ToLowerInvariant(),
            vatRate = p.TaxRate,
            pctCode = p.PctCode,
            thirdSchedule = p.ThirdSchedule,
            p.AllowFractionalBase,
            p.ReorderLevelQty,
            p.RestockQty,
            p.TrackExpiry,
            taxCategory = p.TaxCategory,
            units = units.Select(u => new
            {
                u.Id, u.Code, u.Name, u.FactorToBase, u.IsBase, u.IsSellable, u.IsPurchasable,
                retailPrice = Tier(u.Id, PriveLio.Domain.Catalog.PriceTier.Retail),
                wholesalePrice = Tier(u.Id, PriveLio.Domain.Catalog.PriceTier.Wholesale),
                barcodes = p.Barcodes.Where(b => b.ProductUnitId == u.Id && b.Kind != PriveLio.Domain.Catalog.BarcodeKind.Internal)
                    .Select(b => b.Code).OrderBy(c => c, StringComparer.Ordinal).ToList()
            }),
            pricing = new
            {
                quantityBreaks = pricing.Breaks[p.Id].OrderBy(b => codes.GetValueOrDefault(b.ProductUnitId)).ThenBy(b => b.MinQty)
                    .ThenBy(b => b.EffectiveFrom).Select(b => new
                    {
                        productUnitId = b.ProductUnitId, unitCode = codes.GetValueOrDefault(b.ProductUnitId),
                        b.MinQty, b.Price, b.EffectiveFrom, b.EffectiveTo
                    }),
                priceListItems = pricing.ListItems[p.Id].OrderBy(i => i.PriceListId).ThenBy(i => codes.GetValueOrDefault(i.ProductUnitId))
                    .Select(i => new
                    {
                        priceListId = i.PriceListId, productUnitId = i.ProductUnitId, i.Price
                    }),
                promotions = pricing.Promotions[p.Id].OrderBy(x => x.StartsOn).ThenBy(x => x.Name).Select(x => new
                {
                    id = x.Id, name = x.Name, discountPercent = x.DiscountPercent, startsOn = x.StartsOn,
                    endsOn = x.EndsOn, allowBelowCost = x.AllowBelowCost, version = x.Version,
                    productCount = x.Products.Count,
                    status = today < x.StartsOn ? "scheduled" : "running"
                })
            }
        };
    }

    public async Task QueueAsync(Actor actor, IReadOnlyCollection<Guid> productIds, CancellationToken ct)
    {
        // Nothing is queued when no ids are given or no settings row has a cloud URL, a protected
        // device token and a catalog publish time.
        if (productIds.Count == 0 || !await db.StoreSettings.AsNoTracking()
                .AnyAsync(s => s.CloudUrl != null && s.DeviceTokenProtected != null && s.CatalogPublishedAtUtc != null, ct)) return;
        // Saving first matters because the reads below are AsNoTracking database queries and would
        // not see unsaved edits.
        await db.SaveChangesAsync(ct);
        var products = await db.Products.AsNoTracking().Include(p => p.Units).Include(p => p.Prices)
            .Include(p => p.Barcodes).Where(p => p.TenantId == actor.TenantId && productIds.Contains(p.Id)).ToListAsync(ct);
        var brandIds = products.Where(p => p.BrandId.HasValue).Select(p => p.BrandId!.Value).Distinct().ToList();
        var brands = await db.Brands.AsNoTracking().Where(p => brandIds.Contains(p.Id)).ToDictionaryAsync(p => p.Id, p => p.Name, ct);
        var pricing = await PricingAsync(actor.TenantId, productIds, ct);
        // One outbox entry per product, added in title order with the product version; a brand id
        // with no matching brand row sends a null brand.
        foreach (var p in products.OrderBy(p => p.Title))
            await outbox.AddAsync(actor, EventType, "product", p.Id, Build(p, p.BrandId == null ? null : brands.GetValueOrDefault(p.BrandId.Value), pricing), ct, p.Version);
    }
}
