/*
 * Upserts a catalog product from a replayed event and is guarded by a version number. It loads the
 * product with its units, barcodes and prices, and skips the event if the stored version is the
 * same or newer. Otherwise it overwrites the scalar fields and resolves or creates the brand. For
 * each unit it updates the unit, its barcodes and its retail and wholesale prices. It then adds a
 * SKU barcode if needed, validates the units, adds a new product to the context and indexes it for
 * search.
 */
using System.Text.Json;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Restore;

public sealed partial class RecoveryReplayer
{
    private async Task ProductAsync(Actor owner, SyncEventDto e, JsonElement p, CancellationToken ct)
    {
        var id = Payload.Id(p, "id");
        // The payload's version wins; otherwise the event's aggregate version is used.
        var version = Payload.Int(p, "version", e.AggregateVersion);
        var product = await _db.Products
            .Include(x => x.Units)
            .Include(x => x.Barcodes)
            .Include(x => x.Prices)
            .SingleOrDefaultAsync(x => x.Id == id, ct);

        // Stored version 5 with event version 5 or lower is skipped; event version 6 is applied.
        if (product is not null && product.Version >= version)
        {
            return; // the same or a newer version of this product is already in place
        }

        // True only for a product not yet stored; such a product is added to the context after its
        // units are validated.
        var coreFields = product is null;
        product ??= new Product { Id = id, TenantId = owner.TenantId, CreatedAtUtc = e.OccurredAtUtc };
        product.Sku = Payload.Str(p, "sku");
        // Only "non_stock" gives NonStock, and any other value gives Goods. Status works the same
        // way: only "discontinued" gives Discontinued.
        product.Kind = Payload.StrOrNull(p, "kind") == "non_stock" ? ProductKind.NonStock : ProductKind.Goods;
        product.Title = Payload.Str(p, "title");
        product.Variant = Payload.StrOrNull(p, "variant");
        product.UrduName = Payload.StrOrNull(p, "urduName");
        product.SearchNames = Payload.StrOrNull(p, "searchNames");
        product.Category = Payload.StrOrNull(p, "category");
        product.Status = Payload.StrOrNull(p, "status") == "discontinued"
            ? ProductStatus.Discontinued : ProductStatus.Active;
        product.TaxRate = Payload.Dec(p, "taxRate");
        product.PctCode = Payload.StrOrNull(p, "pctCode");
        product.ThirdSchedule = Payload.Bool(p, "thirdSchedule", false);
        // A payload without taxCategory keeps the product's current value.
        var taxCategory = Payload.StrOrNull(p, "taxCategory");
        if (taxCategory is not null)
        {
            product.TaxCategory = taxCategory;
        }

        // The payload's soldLoose flag is stored as AllowFractionalBase.
        product.AllowFractionalBase = Payload.Bool(p, "soldLoose", false);
        product.ReorderLevelQty = Payload.DecOrNull(p, "reorderLevel");
        product.RestockQty = Payload.DecOrNull(p, "reorderQuantity");
        // trackExpiry may be absent from older backups: leave the column alone then.
        if (Payload.Has(p, "trackExpiry"))
        {
            product.TrackExpiry = Payload.Bool(p, "trackExpiry", false);
        }

        product.Version = version;
        product.UpdatedAtUtc = e.OccurredAtUtc;

        var brandName = Payload.StrOrNull(p, "brand");
        if (brandName is not null)
        {
            // Brands added earlier in the same run are not yet saved, so the tracker is searched
            // before the database. An unknown name creates a new brand.
            var brand = _db.Brands.Local.FirstOrDefault(b => b.Name == brandName)
                ?? await _db.Brands.SingleOrDefaultAsync(
                    b => b.TenantId == owner.TenantId && b.Name == brandName, ct);
            if (brand is null)
            {
                brand = new Brand { Id = Ids.New(), TenantId = owner.TenantId, Name = brandName };
                _db.Brands.Add(brand);
            }

            product.BrandId = brand.Id;
        }
        else
        {
            // A payload without a brand clears the product's brand.
            product.BrandId = null;
        }

        // Price changes are dated on the business date of the event's time.
        var date = _clock.BusinessDate(e.OccurredAtUtc);
        var order = 0;
        // Units are matched by id. Units the payload no longer lists are left in place, and
        // SortOrder follows payload order.
        foreach (var unit in Payload.Each(p, "units"))
        {
            var unitId = Payload.Id(unit, "id");
            var target = product.Units.FirstOrDefault(u => u.Id == unitId);
            if (target is null)
            {
                target = new ProductUnit { Id = unitId, ProductId = product.Id };
                product.Units.Add(target);
            }

            target.Code = Payload.Str(unit, "code");
            target.Name = Payload.Str(unit, "name");
            target.FactorToBase = Payload.Dec(unit, "factor", 1m);
            target.IsBase = Payload.Bool(unit, "isBase");
            target.IsSellable = Payload.Bool(unit, "isSellable", true);
            target.IsPurchasable = Payload.Bool(unit, "isPurchasable", true);
            target.SortOrder = order++;

            // The event is the truth for this unit's codes: a code it no longer
            // sends is removed, and a new one is added unless the product already has it.
            var codes = Payload.Each(unit, "barcodes")
                .Select(c => c.GetString() ?? string.Empty)
                .Where(c => c.Length > 0)
                .ToHashSet(StringComparer.Ordinal);
            // Only this unit's barcodes are pruned. The list is copied first because the loop
            // removes from the collection it reads.
            foreach (var stray in product.Barcodes.Where(b => b.ProductUnitId == target.Id && !codes.Contains(b.Code)).ToList())
            {
                product.Barcodes.Remove(stray);
                _db.ProductBarcodes.Remove(stray);
            }

            // A code is added only if no barcode on the whole product has it, so a code already on
            // another unit stays there.
            foreach (var code in codes.Where(c => product.Barcodes.All(b => b.Code != c)))
            {
                product.Barcodes.Add(new ProductBarcode
                {
                    Id = Ids.New(),
                    TenantId = owner.TenantId,
                    ProductId = product.Id,
                    ProductUnitId = target.Id,
                    Code = code,
                    Kind = Barcodes.Classify(code),
                });
            }

            // A missing retail or wholesale price closes the open price of that tier for this
            // unit.
            UpsertPrice(target, PriceTier.Retail, Payload.DecOrNull(unit, "retail"));
            UpsertPrice(target, PriceTier.Wholesale, Payload.DecOrNull(unit, "wholesale"));
        }

        // A product with a single base unit and no barcode for its SKU gets the
        // SKU as a generated barcode on that unit.
        if (product.Units.Count(u => u.IsBase) == 1 && !product.Barcodes.Any(b => b.Code == product.Sku))
        {
            // The SKU is attached to the single base unit as an Internal barcode.
            product.Barcodes.Add(new ProductBarcode
            {
                Id = Ids.New(),
                TenantId = owner.TenantId,
                ProductId = product.Id,
                ProductUnitId = product.Units.Single(u => u.IsBase).Id,
                Code = product.Sku,
                Kind = BarcodeKind.Internal,
            });
        }

        // Runs on the final unit set, after every unit and barcode change.
        UnitConversion.ValidateUnits(product.Units);
        if (coreFields)
        {
            _db.Products.Add(product);
        }

        // The brand name from the payload is passed with the product to the search index.
        await _search.IndexAsync(product, brandName, ct);

        void UpsertPrice(ProductUnit unit, PriceTier tier, decimal? price)
        {
            // The open price is the one with no EffectiveTo for this unit and tier.
            var current = product.Prices.FirstOrDefault(p => p.ProductUnitId == unit.Id && p.Tier == tier && p.EffectiveTo is null);
            if (price is null)
            {
                if (current is not null)
                {
                    current.EffectiveTo = date;
                }

                return;
            }

            // An unchanged price leaves the history untouched.
            if (current is not null && current.Price == price.Value)
            {
                return;
            }

            // A changed price closes the old row and opens a new one on the same date: retail 100
            // becoming 120 on day D gives the old row EffectiveTo D and a new 120 row from D.
            current?.EffectiveTo = date;
            product.Prices.Add(new ProductPrice
            {
                Id = Ids.New(),
                TenantId = product.TenantId,
                ProductUnitId = unit.Id,
                Tier = tier,
                Price = price.Value,
                EffectiveFrom = date,
            });
        }
    }
}
