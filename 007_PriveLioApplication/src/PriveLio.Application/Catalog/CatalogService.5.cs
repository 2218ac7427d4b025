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
    public async Task<ProductDetailDto> GetAsync(Guid id, Actor actor, CancellationToken ct)
    {
        var p = await c.Products.AsNoTracking()
            .Include(x => x.Units).Include(x => x.Barcodes).Include(x => x.Prices)
            .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException(nameof(Product), id);
        var settings = await c.StoreSettings.AsNoTracking().SingleAsync(ct);
        var balances = await ShopFloor.SellableAsync(c, settings.DefaultLocationId, [id], ct);
        var bal = balances.GetValueOrDefault(id);
        var brandName = p.BrandId is { } bid
            ? (await c.Brands.AsNoTracking().SingleAsync(x => x.Id == bid, ct)).Name
            : null;
        var today = time.BusinessDate(time.UtcNow);
        return new ProductDetailDto(
            p.Id, p.Sku, p.Kind, p.Status.ToString().ToLowerInvariant(), p.Title, p.Subtitle, p.UrduName,
            p.SearchNames, p.BrandId, brandName, p.Variant,
            p.Category, p.ShelfLocation,
            p.TaxCategory, p.AllowFractionalBase, p.Notes, p.Version,
            QtyBase: bal?.QtyBase ?? 0m, Value: bal?.Value ?? 0m,
            AverageUnitCost: Math.Round(Valuation.AverageUnitCost(bal?.QtyBase ?? 0m, bal?.Value ?? 0m), 4),
            Units: p.Units.OrderBy(u => u.UnitRank).Select(u => MapUnit(u, p, today)).ToList(),
            TaxRate: p.TaxRate, PctCode: p.PctCode, ThirdSchedule: p.ThirdSchedule,
            ReorderLevelQty: p.ReorderLevelQty, ScaleItemCode: p.ScaleItemCode, TrackExpiry: p.TrackExpiry,
            TillAddedAt: TillAddedOf(p), TillAddedByDeviceId: TillBarcodeOf(p), RestockQty: p.RestockQty);
    }
}
