/*
 * Checks an item upsert request and then copies it onto a product, in this order: plain fields,
 * brand, units, scale item code. Field errors go into one dictionary and are thrown together
 * before the product is touched. The later checks (the kind lock, a loose service, the scale code)
 * throw one at a time, after some fields are already set on the tracked product. The units go to
 * ApplyUnitsAsync. The scale-code check runs after that step because it reads the base unit. The
 * method returns the name of the brand it found or created.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

// The item master: items, their brands and their units. A product with any stock movements can't
// switch between a stocked item and a service or charge.
public sealed partial class CatalogService
{
    // A product with stock movements is locked to its kind; brand resolution and unit edits ride
    // along. Returns the name of the item's brand, if it has one.
    private async Task<string?> ApplyAsync(Actor actor, Product p, ProductUpsertRequest r, bool isNew, CancellationToken ct,
        BarcodeRulesDto rules, string? ownEan = null, bool lenientBarcodes = false)
    {
        // Errors are keyed by field name so the client can highlight every bad field from one
        // response. If the dictionary is not empty, the method throws below before any field is
        // assigned.
        var errors = new Dictionary<string, object?>();
        if (string.IsNullOrWhiteSpace(r.Title))
            errors["title"] = "Enter the item's name.";
        if (r.Units == null || r.Units.Count == 0)
            errors["units"] = "Add at least the base unit.";
        // Math.Round(tr, 4) != tr rejects rates with more than four decimals. For example, 17.5
        // passes, but 17.12345 rounds to 17.1235, no longer equals itself, and fails.
        if (r.TaxRate is { } tr && (tr < 0 || tr > 100 || Math.Round(tr, 4) != tr))
            errors["taxRate"] = "The tax rate is a percentage from 0 to 100, with at most 4 decimal places.";
        // The assignment sits inside the condition, so normalization runs only for a non-blank
        // code, and a null result marks it invalid. When the input is blank, pct stays null.
        string? pct = null;
        if (!string.IsNullOrWhiteSpace(r.PctCode) &&
            (pct = Fiscal.PralInvoice.NormalizePct(r.PctCode)) == null)
            errors["pctCode"] = "A PCT code has 8 digits (dots allowed, for example 4901.9900). Leave it blank to use the default one.";
        // Quantities allow three decimals. For example, 2.5 passes, but 0.1234 rounds to 0.123 and
        // fails.
        if (r.ReorderLevel is { } rl && (rl < 0 || Math.Round(rl, 3) != rl))
            errors["reorderLevel"] = "The reorder level is a quantity in base units (pieces, kg, litres…), 0 or more.";
        if (r.ReorderQuantity is { } rq && (rq < 0 || rq > 1000000m || Math.Round(rq, 3) != rq))
            errors["reorderQuantity"] = "The reorder quantity is how much to order, in base units (pieces, kg, litres…): 0 or more, at most 3 decimals.";
        // After trimming, null means the field was not sent and an empty string means clear the
        // code. The assignment after the units step treats the two differently.
        var pluIn = r.ScaleItemCode?.Trim();
        if (pluIn is { Length: > 0 } && (pluIn.Length > 6 || !pluIn.All(char.IsAsciiDigit)))
            errors["scaleItemCode"] = "The scale item code is the item's number on the scale (its PLU): up to 6 digits.";
        if (errors.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);

        // Zero is stored as null, so sending 0 clears the value. A null in the request leaves the
        // stored value unchanged.
        if (r.ReorderLevel is { } rll) p.ReorderLevelQty = rll != 0 ? rll : null;
        if (r.ReorderQuantity is { } rqq) p.RestockQty = rqq != 0 ? rqq : null;
        if (r.Kind == ProductKindDto.NonStock) p.RestockQty = null; // a service has no supplier to order from
        if (r.TaxRate is { } trx) p.TaxRate = trx;
        // A PctCode that is non-null but blank leaves pct null, so the stored code is cleared. A
        // null PctCode leaves the stored code alone.
        if (r.PctCode != null) p.PctCode = pct;
        if (r.ThirdSchedule is { } ts) p.ThirdSchedule = ts;

        // The DTO enum and the domain enum are compared through their int values, so their
        // numbering must stay aligned. Only an existing product whose kind actually changes pays
        // for the movement query.
        if (p.Kind != (ProductKind)(int)r.Kind && !isNew &&
            await _db.InventoryMovements.AnyAsync(m => m.ProductId == p.Id, ct))
            throw new DomainException("product.kind_locked",
                "This item already has stock movements, so it cannot become a service or charge (or the other way round). Add a new item instead.");

        // This is checked against the requested kind, before p.Kind is overwritten below.
        if (r.Kind == ProductKindDto.NonStock && r.AllowFractionalBase)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["allowFractionalBase"] = "A service or charge is not sold loose." });
        p.Kind = (ProductKind)(int)r.Kind;
        p.Title = r.Title.Trim();
        p.Subtitle = Clean(r.Subtitle);
        p.UrduName = Clean(r.UrduName);
        p.SearchNames = SearchNames(r.SearchNames);
        p.Variant = Clean(r.Variant);
        p.Category = Clean(r.Category);
        p.ShelfLocation = Clean(r.ShelfLocation);
        p.AllowFractionalBase = r.AllowFractionalBase;
        // Expiry tracking is forced off for a non-stock item, even when the request asks for it. A
        // null in the request leaves the setting unchanged.
        if (r.TrackExpiry is { } te) p.TrackExpiry = te && p.Kind != ProductKind.NonStock;
        p.Notes = Clean(r.Notes);
        // Status changes only on an existing product. Any text other than "discontinued" (in any
        // casing) makes the product Active.
        if (!isNew && r.Status is { } st)
            p.Status = st.Equals("discontinued", StringComparison.OrdinalIgnoreCase) ? ProductStatus.Discontinued : ProductStatus.Active;

        string? brandName = null;
        if (Clean(r.Brand) is { } name)
        {
            // The change tracker's Local view is searched first, so a brand added earlier in the
            // same unit of work but not yet saved is reused instead of added twice. Names match
            // case-insensitively, so "Nestle" and "NESTLE" resolve to one brand.
            var brand = _db.Brands.Local.FirstOrDefault(x => x.Name.ToLower() == name.ToLower())
                        ?? await _db.Brands.FirstOrDefaultAsync(x => x.TenantId == actor.TenantId && x.Name.ToLower() == name.ToLower(), ct);
            if (brand == null)
            {
                // An unknown name creates a brand, stored with the spelling the user typed.
                brand = new Brand { Id = Ids.New(), TenantId = actor.TenantId, Name = name };
                _db.Brands.Add(brand);
            }
            p.BrandId = brand.Id;
            brandName = brand.Name;
        }
        else p.BrandId = null;

        // r.Units cannot be null here, because a null or empty list already failed validation
        // above.
        await ApplyUnitsAsync(actor, p, r.Units!, ownEan, rules, lenientBarcodes, ct);

        // Scale item code: the item's PLU number on the scale. Only an item sold loose by the KG or G
        // can carry one, unless the shop has a billing scale.
        if (pluIn != null)
            p.ScaleItemCode = pluIn.Length == 0 ? null : Scales.ScaleLabelService.NormalizeItemCode(pluIn);
        // The code is read back from the product, so an existing code is checked again even when
        // the request left the field out.
        var plu = p.ScaleItemCode;
        if (plu != null)
        {
            // A code is refused unless the item is sold loose by KG or G, or it is Goods in a
            // tenant that has at least one billing scale. For example, a loose KG item passes
            // anywhere. A piece-counted Goods item passes only when a billing scale exists.
            if ((!p.AllowFractionalBase || p.BaseUnit.Code.ToUpperInvariant() is not ("KG" or "G")) &&
                (p.Kind != ProductKind.Goods ||
                 !await _db.BillingScales.AsNoTracking().AnyAsync(s => s.TenantId == actor.TenantId, ct)))
                throw new DomainException("product.scale_code_not_weighed",
                    "Only an item sold loose by the KG or G can have a scale item code (scale labels carry a weight), unless the shop has a billing scale (Settings › Scales).",
                    new Dictionary<string, object?> { ["scaleItemCode"] = "Only an item sold loose by the KG or G can have a scale item code (scale labels carry a weight), unless the shop has a billing scale (Settings › Scales)." });
            // a scale only knows one of its codes — not the same one twice
            var taken = await _db.Products.AsNoTracking()
                .Where(x => x.TenantId == actor.TenantId && x.ScaleItemCode == plu && x.Id != p.Id)
                .Select(x => new { x.Sku, x.Title }).FirstOrDefaultAsync(ct);
            // The query skips this product by Id, so re-saving an item keeps its own code. Any
            // other product of the tenant with the same code blocks the save.
            if (taken != null)
            {
                var msg = $"Scale item code {plu} is already on {taken.Sku} ({taken.Title}). Each item on the scale has its own number.";
                throw new DomainException("product.scale_code_taken", msg,
                    new Dictionary<string, object?> { ["scaleItemCode"] = msg, ["sku"] = taken.Sku });
            }
        }

        return brandName;
    }
}
