/*
 * Resolves a scanned term to the product units it can sell, trying three routes in order. First an
 * exact match on stored barcodes, then the other GTIN forms of the same number, then a scale-label
 * read. Every match carries the product's sellable quantity at the default location. A scale label
 * gives at most one match, on the base unit, plus the parsed label. Barcode hits can give several
 * matches, one per product and unit pair.
 */
using PriveLio.Application.Scales;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Catalog;

/// <summary>
/// Lookup term to product/variant candidates (design.md: TRD-02).
/// Barcode-first path: GTIN forms resolved via ProductBarcode (tenant-scoped).
/// </summary>
public sealed partial class CatalogService
{
    /// <summary>Scan a barcode term.</summary>
    public async Task<ScanResultDto> ScanAsync(Actor actor, string code, CancellationToken ct = default)
    {
        // A null code becomes an empty term instead of throwing.
        var term = (code ?? string.Empty).Trim();
        // This list only ever holds the trimmed term. It lets the exact lookup use the same
        // Contains query shape as the GTIN lookup.
        var candidates = new List<string> { term };

        // UF-TRD-02 termination on barcode first: resolve via ProductBarcode, not Product.Barcode.
        var direct = await _db.ProductBarcodes.AsNoTracking()
            .Where(b => b.TenantId == actor.TenantId && candidates.Contains(b.Code))
            .Select(b => new { b.ProductId, b.ProductUnitId })
            .Distinct()
            .ToListAsync(ct);

        // allow GTIN-14/-13/-12 mapping if receive stored a different GTIN form
        if (direct.Count == 0)
        {
            // If GtinForms returns null or an empty list, the scan moves straight on to scale
            // labels.
            var gtinForms = Domain.Catalog.Barcodes.GtinForms(term);
            if (gtinForms is not null && gtinForms.Count > 0)
            {
                direct = await _db.ProductBarcodes.AsNoTracking()
                    .Where(b => b.TenantId == actor.TenantId && gtinForms.Contains(b.Code))
                    .Select(b => new { b.ProductId, b.ProductUnitId })
                    .Distinct()
                    .ToListAsync(ct);
            }
        }

        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);

        // scale barcodes (REQ-SCL-01): ScaleLabelService -> weight-aware scan result.
        if (direct.Count == 0)
        {
            // If the read gives nothing, the term is neither a barcode nor a scale label, and an
            // empty result is returned.
            var scaleHit = await _scaleLabels.ReadAsync(actor, term, ct);
            if (scaleHit is not (var scaleParsed, var scaleProduct))
            {
                return new ScanResultDto(term, Array.Empty<ScanMatchDto>(), Label: null);
            }
            var scaleLabel = ScaleLabelService.ToDto(scaleParsed, scaleProduct);
            // A label that parses but whose product is not found still returns the parsed label,
            // with no matches.
            if (scaleProduct is null)
            {
                return new ScanResultDto(term, Array.Empty<ScanMatchDto>(), scaleLabel);
            }
            var scaleBalances = await Trade.ShopFloor.SellableAsync(
                _db, settings.DefaultLocationId, new[] { scaleProduct.Id }, ct);
            // A product with no balance entry counts as zero available.
            var scaleAvail = scaleBalances.GetValueOrDefault(scaleProduct.Id)?.QtyBase ?? 0m;
            var scaleMatch = new ScanMatchDto(scaleProduct.Id, scaleProduct.BaseUnit.Id,
                scaleProduct.Sku, scaleProduct.Title, scaleProduct.Variant,
                scaleProduct.BaseUnit.Code, scaleProduct.BaseUnit.Name,
                scaleProduct.BaseUnit.FactorToBase, scaleAvail);
            return new ScanResultDto(term, new[] { scaleMatch }, scaleLabel);
        }

        // One product can appear several times in direct, once for each unit whose barcode
        // matched, so the ids are de-duplicated before loading.
        var productIds = direct.Select(h => h.ProductId).Distinct().ToList();
        var productsById = await _db.Products.AsNoTracking()
            .Include(p => p.Units)
            .Where(p => productIds.Contains(p.Id) && p.TenantId == actor.TenantId)
            .ToDictionaryAsync(p => p.Id, ct);

        // availability = QtyBase across sellable locations via the shared query
        var balances = await Trade.ShopFloor.SellableAsync(
            _db, settings.DefaultLocationId, productIds, ct);
        // Products missing from the balances get 0 through GetValueOrDefault when the matches are
        // built.
        var availById = balances.ToDictionary(b => b.Key, b => b.Value.QtyBase);

        // stable ordering for UF-TRD-02 (title asc, variant asc)
        var matches = direct
            .Select(h =>
            {
                var p = productsById[h.ProductId];
                // Single throws if the matched unit is not among the product's loaded units.
                var unit = p.Units.Single(u => u.Id == h.ProductUnitId);
                return new ScanMatchDto(p.Id, unit.Id, p.Sku, p.Title, p.Variant,
                    unit.Code, unit.Name, unit.FactorToBase,
                    availById.GetValueOrDefault(p.Id));
            })
            .OrderBy(m => m.Title).ThenBy(m => m.Variant)
            .ToList();
        return new ScanResultDto(term, matches, Label: null);
    }
}
