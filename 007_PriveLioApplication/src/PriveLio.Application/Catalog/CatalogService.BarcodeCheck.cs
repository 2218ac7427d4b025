/*
 * Checks one barcode before it is attached to a product and throws a DomainException at the first
 * rule it breaks. The rules are checked in order: a wrong check digit on an all-digit 8-, 12- or
 * 13-character code; a prefix claimed by a scale-label layout; and, where the shop refuses
 * duplicates, a code already on another item or unit. In lenient mode, only the duplicate rule
 * returns false instead of throwing.
 */
using PriveLio.Application;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Scales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

public sealed partial class CatalogService
{
    /// <summary>Enforces the barcode rules against one of the product's barcodes. The check digit
    /// is verified for 8-, 12- and 13-digit codes, the code may not start with a scale-label
    /// layout's prefix, and where the shop refuses duplicates it may not already be on an item.</summary>
    /// <returns>False when a duplicate was let through (lenient) instead of refused.</returns>
    private async Task<bool> CheckBarcodeAsync(Actor actor, Product p, string code, IReadOnlyList<ScaleLabelProfile> layouts, BarcodeRulesDto rules, bool lenientBarcodes, CancellationToken ct)
    {
        // Only all-digit codes of these lengths go through the check-digit test. A 10-digit code
        // or an alphanumeric internal code skips it.
        if (code.Length is 8 or 12 or 13
            && code.All(char.IsAsciiDigit)
            && Barcodes.Classify(code) == BarcodeKind.BadCheckDigit)
        {
            throw new DomainException("barcode.check_digit", $"Barcode {code}: the check digit is wrong. " +
                "Scan it again, or check the digits printed under the bars.",
                new Dictionary<string, object?> { ["barcode"] = code });
        }

        // This rule applies whatever the duplicate setting is. A match means the till would parse
        // the code as a weighed label.
        var clash = ScaleLabels.Find(layouts, code);
        if (clash is not null)
            throw new DomainException("barcode.scale_label_prefix",
                $"Barcode {code} starts with {clash.Prefix}, the prefix of the scale-label layout " +
                $"\"{clash.Name}\", so the till would read it as a scale label. " +
                "For weighed labels, set the item's scale item code instead.",
                new Dictionary<string, object?> { ["barcode"] = code, ["layout"] = clash.Name });

        if (rules.RefusesDuplicates)
        {
            // Barcodes already loaded on the product are searched first, then the saved rows of
            // the tenant, excluding rows that belong to this product.
            var taken = p.Barcodes
                    .Where(b => b.Code == code && b.ProductId != p.Id)
                    .Select(b => new { p.Sku, p.Title })
                    .FirstOrDefault()
                ?? await _db.ProductBarcodes.AsNoTracking()
                    .Where(b => b.TenantId == actor.TenantId && b.Code == code && b.ProductId != p.Id)
                    .Join(_db.Products.AsNoTracking(), b => b.ProductId, x => x.Id,
                        (b, x) => new { x.Sku, x.Title })
                    .FirstOrDefaultAsync(ct);
            // When the shop allows duplicates, none of this runs and the method returns true.
            if (taken is not null)
            {
                // A lenient duplicate is reported only through the false return. Nothing is
                // thrown.
                if (lenientBarcodes) return false;
                // A match with this product's own SKU is described as another unit of the same
                // item, not by SKU and title.
                var owner = taken.Sku == p.Sku ? "another unit of this item" : $"{taken.Sku} ({taken.Title})";
                var message = $"Barcode {code} is already on {owner}. This shop keeps each barcode on one item only (Settings › Products › Barcode rules).";
                throw new DomainException("barcode.duplicate", message,
                    new Dictionary<string, object?> { ["barcode"] = code, ["sku"] = taken.Sku, ["barcodes"] = message });
            }
        }
        return true;
    }
}
