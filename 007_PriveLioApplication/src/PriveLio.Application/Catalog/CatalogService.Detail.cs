/*
 * Builds the detail view of one product. It loads the product with its units, barcodes and prices
 * without tracking, then adds the sellable balance at the store's default location, the brand
 * name, and each unit's prices that are live on today's business date. The result carries cost
 * figures. GetAsync applies the cost mask before a caller sees it.
 */
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

public sealed partial class CatalogService
{
    /// Read one product with its units, barcodes, prices and sellable stock at the default location.
    private async Task<ProductDetailDto> GetCoreAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // The tenant filter is part of the query, so another tenant's id ends in
        // NotFoundException.
        var p = await _db.Products.AsNoTracking()
            .Include(x => x.Units).Include(x => x.Barcodes).Include(x => x.Prices)
            .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException(nameof(Product), id);
        // SingleAsync requires exactly one store settings row.
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var balances = await ShopFloor.SellableAsync(_db, settings.DefaultLocationId, [id], ct);
        // A product with no balance entry gets null here, and shows zero on hand, zero stock value
        // and zero average cost.
        var bal = balances.GetValueOrDefault(id);
        var brandName = p.BrandId is { } bid
            ? (await _db.Brands.AsNoTracking().SingleAsync(x => x.Id == bid, ct)).Name
            : null;
        // Prices are chosen for the business date derived from the clock, not the raw UTC date.
        var today = _clock.BusinessDate(_clock.UtcNow);
        return new ProductDetailDto(
            p.Id, p.Sku, (ProductKindDto)p.Kind, p.Status.ToString().ToLowerInvariant(), p.Title, p.Subtitle, p.UrduName,
            p.SearchNames, p.BrandId, brandName, p.Variant,
            p.Category, p.ShelfLocation,
            p.TaxCategory, p.AllowFractionalBase, p.Notes, p.Version,
            OnHandBase: bal?.QtyBase ?? 0m, StockValue: bal?.Value ?? 0m,
            AverageCost: Math.Round(Valuation.AverageUnitCost(bal?.QtyBase ?? 0m, bal?.Value ?? 0m), 4),
            Units: p.Units.OrderBy(u => u.SortOrder).Select(u => ToUnitDto(p, u, today)).ToList(),
            TaxRate: p.TaxRate, PctCode: p.PctCode, ThirdSchedule: p.ThirdSchedule,
            ReorderLevel: p.ReorderLevelQty, ScaleItemCode: p.ScaleItemCode, TrackExpiry: p.TrackExpiry,
            AddedAtTill: TillAddedOf(p), BarcodeAddedAtTill: TillBarcodeOf(p), ReorderQuantity: p.RestockQty);
    }
}
