/*
 * Lists a tenant's brands, applies an edit of a product's units with their prices and barcodes,
 * and guards turning expiry dates off. ApplyUnitsAsync walks the submitted units in order,
 * matching each by id or creating it. It then refuses the edit if any existing unit was left out,
 * validates the whole unit set, and adds the product's own EAN and SKU as base-unit barcodes when
 * they are missing. Price changes are added as new rows effective today, and existing rows are
 * left as they are. ClearExpiryAsync inspects the product's non-empty lots, throws with a detail
 * payload until the caller has the permission and confirms, and then returns those lots.
 */
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Scales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

public sealed partial class CatalogService
{
    /// <summary>
    /// Reads without change tracking and filters by the actor's tenant, so only that tenant's
    /// brands come back, sorted by name.
    /// </summary>
    public async Task<IReadOnlyList<BrandDto>> BrandsAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("stock.view");
        return await _db.Brands.AsNoTracking()
            .Where(p => p.TenantId == actor.TenantId)
            .OrderBy(p => p.Name)
            .Select(p => new BrandDto(p.Id, p.Name))
            .ToListAsync(ct);
    }

    async Task ApplyUnitsAsync(Actor actor, Product p, IReadOnlyList<UnitInput> inputs,
        string? ownEan, BarcodeRulesDto rules, bool lenientBarcodes, CancellationToken ct)
    {
        // today becomes EffectiveFrom on new prices and now becomes CreatedAtUtc; both are taken
        // once, so every price row from one edit carries the same dates.
        var today = _clock.BusinessDate(_clock.UtcNow);
        var now = _clock.UtcNow;
        // Collects the id of every unit named in the inputs; the removal check after the loop
        // compares the product's units against it.
        var seen = new HashSet<Guid>();
        // Active scale label profiles are read once and used both for each barcode check and for
        // the own-EAN decision.
        var profiles = await _scaleLabels.ActiveAsync(ct);
        // Position in the input list becomes SortOrder: three inputs get 0, 1 and 2.
        var order = 0;
        foreach (var input in inputs)
        {
            ProductUnit u;
            if (input.Id is { } id)
            {
                // An id must match a unit of this product. A factor change is refused if the
                // product has any inventory movement at all, not only movements in this unit.
                u = p.Units.SingleOrDefault(x => x.Id == id)
                    ?? throw new DomainException("uom.unknown", $"Unit {input.Code} does not belong to this product.");
                // Renaming a unit is cosmetic; resizing it rewrites history, so stock documents lock it.
                if (u.FactorToBase != input.Factor &&
                    await _db.InventoryMovements.AnyAsync(m => m.ProductId == p.Id, ct))
                    throw new DomainException("uom.factor_locked",
                        $"{u.Name} has already been used in stock documents; add a new unit instead of changing its size.");
            }
            else
            {
                // The new unit goes into p.Units as well as the DbSet, so the removal check and
                // ValidateUnits both see it.
                u = new ProductUnit { Id = Ids.New(), ProductId = p.Id };
                p.Units.Add(u);
                _db.ProductUnits.Add(u);
            }
            seen.Add(u.Id);
            // The code is stored trimmed and upper-cased, so " kg " becomes "KG"; a blank name
            // falls back to that code.
            u.Code = input.Code.Trim().ToUpperInvariant();
            u.Name = string.IsNullOrWhiteSpace(input.Name) ? u.Code : input.Name.Trim();
            u.FactorToBase = input.Factor;
            u.IsBase = input.IsBase;
            u.IsSellable = input.IsSellable;
            u.IsPurchasable = input.IsPurchasable;
            u.SortOrder = order++;
            PriceTag(u, PriceTier.Retail, input.RetailPrice);
            PriceTag(u, PriceTier.Wholesale, input.WholesalePrice);

            // A null barcode list counts as empty.
            foreach (var raw in input.Barcodes ?? [])
            {
                var code = raw.Trim();
                // Blank codes and codes already in p.Barcodes are skipped without error.
                if (code.Length == 0 || p.Barcodes.Any(b => b.Code == code)) continue;
                // When CheckBarcodeAsync returns false, the code is dropped and the next one is
                // tried.
                if (!await CheckBarcodeAsync(actor, p, code, profiles, rules, lenientBarcodes, ct)) continue;
                _db.ProductBarcodes.Add(new ProductBarcode
                {
                    Id = Ids.New(), TenantId = actor.TenantId, ProductId = p.Id, ProductUnitId = u.Id,
                    Code = code, Kind = Classify(code)
                });
            }
        }

        // Every existing unit must appear in the inputs; leaving one out rejects the whole edit.
        var removed = p.Units.Where(u => !seen.Contains(u.Id)).ToList();
        if (removed.Count > 0)
            throw new DomainException("uom.remove_unsupported",
                "Units cannot be removed; mark them as not sellable or purchasable instead.");

        // Validation runs only after all inputs are applied, so it judges the final set, and
        // BaseUnit is read from that set.
        UnitConversion.ValidateUnits(p.Units);
        var baseUnit = p.BaseUnit;

        // The product's own EAN goes on the base unit, unless the product already carries it or a label
        // profile owns the number, in which case this product would answer to a price-bearing scan forever.
        if (ownEan is not null &&
            !p.Barcodes.Any(b => b.Code == ownEan) &&
            ScaleLabels.Find(profiles, ownEan) is null)
            _db.ProductBarcodes.Add(new ProductBarcode
            {
                Id = Ids.New(), TenantId = actor.TenantId, ProductId = p.Id, ProductUnitId = baseUnit.Id,
                Code = ownEan, Kind = Classify(ownEan)
            });
        // The SKU is always present as an Internal barcode on the base unit, added when no barcode
        // equals it.
        if (!p.Barcodes.Any(b => b.Code == p.Sku))
            _db.ProductBarcodes.Add(new ProductBarcode
            {
                Id = Ids.New(), TenantId = actor.TenantId, ProductId = p.Id, ProductUnitId = baseUnit.Id,
                Code = p.Sku, Kind = BarcodeKind.Internal
            });

        // A price typed for a unit that differs from today's becomes the unit's price from today.
        void PriceTag(ProductUnit unit, PriceTier tier, decimal? price)
        {
            // A null price leaves the tier as it is. If today's retail price is 120, an input of
            // 120 adds nothing and 125 adds a row effective today.
            if (price is not { } value || Current(p, unit.Id, tier, today) == value) return;
            p.Prices.Add(new ProductPrice
            {
                Id = Ids.New(), ProductId = p.Id, ProductUnitId = unit.Id, Tier = tier, Price = value,
                EffectiveFrom = today, CreatedAtUtc = now
            });
        }
    }

    // Turning expiry dates off clears every dated lot of the product, so it needs the right permission,
    // an explicit confirmation and, when expired stock may not be sold, a reason.
    async Task<IReadOnlyList<object>> ClearExpiryAsync(Product product, DateOnly today,
        StoreSettings settings, Actor actor, ProductUpsertRequest r, CancellationToken ct)
    {
        // Only lots with a non-zero quantity count; emptied lots are ignored.
        var lots = await _db.StockLots.AsNoTracking()
            .Where(l => l.ProductId == product.Id && l.QtyBase != 0).ToListAsync(ct);
        // With no such lots there is nothing to clear or confirm, so the change goes through
        // silently.
        if (lots.Count == 0)
            return [];
        var places = await _db.Locations.AsNoTracking().ToDictionaryAsync(l => l.Id, l => l.Name, ct);

        var unit = product.BaseUnit.Code;
        var expired = lots.Where(l => l.IsExpired(today)).ToList();
        var detail = new Dictionary<string, object>
        {
            ["lots"] = lots.Count, ["qty"] = lots.Sum(l => l.QtyBase), ["baseUnitCode"] = unit,
            ["expiredLots"] = expired.Count, ["expiredQty"] = expired.Sum(l => l.QtyBase),
            ["rule"] = ProductSettingsService.ExpiryOf(settings).ExpiredSale
        };
        // Either store.configure or sale.expired_override is enough at this stage.
        if (!actor.Can("store.configure") && !actor.Can("sale.expired_override"))
            throw new PermissionDeniedException("store.configure",
                $"{product.Title} has {Qty.Format(lots.Sum(l => l.QtyBase))} {unit} in {Lots(lots.Count)} " +
                $"with expiry dates. Turning expiry dates off clears them, so only an owner or a manager may.",
                detail);

        // A reason is needed only when expired lots exist and the expiry rule is "block".
        var reasonRequired = expired.Count > 0 && ProductSettingsService.ExpiryOf(settings).ExpiredSale == "block";
        // In that case store.configure is not enough: only sale.expired_override passes.
        if (reasonRequired && !actor.Can("sale.expired_override"))
            throw new PermissionDeniedException("sale.expired_override",
                $"{product.Title} has {Qty.Format(expired.Sum(l => l.QtyBase))} {unit} of expired stock, and this shop does not sell expired stock (Settings › Products › Expiry). " +
                $"Write it off or mark it damaged first; only someone who may sell expired stock can turn expiry dates off now, with a reason.",
                detail);

        // For 12 pcs in 3 lots, 2 of them expired, the message mentions both totals, and the
        // reason sentence is added only when one is required.
        var text = $"{product.Title} has {Qty.Format(lots.Sum(l => l.QtyBase))} {unit} in {Lots(lots.Count)} with expiry dates" +
                   (expired.Count > 0 ? $", {Qty.Format(expired.Sum(l => l.QtyBase))} {unit} of it past its date ({Lots(expired.Count)})" : "") +
                   $". Turning expiry dates off clears the lots: the stock stays, without dates, and the till no longer checks it for expiry" +
                   (reasonRequired ? ", although this shop does not sell expired stock. Give the reason; it is kept in the audit log." : ".");
        detail["reasonRequired"] = reasonRequired;
        // Sorting by the null test first puts dated lots before undated ones, earliest expiry
        // first.
        detail["items"] = lots.OrderBy(l => l.ExpiryDate is null).ThenBy(l => l.ExpiryDate)
            .Select(l => new LotDto(l.ExpiryDate, l.BatchNo, l.QtyBase)).ToList();

        // The call throws until the request sets ConfirmExpiryOff, plus a non-blank reason when
        // one is required; the caller can show text and detail and resubmit.
        if (r.ConfirmExpiryOff != true || (reasonRequired && string.IsNullOrWhiteSpace(r.ExpiryOffReason)))
            throw new DomainException("product.expiry_off_confirm", text, detail);

        return lots.Select(l => (object)new LotDto(l.ExpiryDate, l.BatchNo, l.QtyBase)).ToList();
    }
}
