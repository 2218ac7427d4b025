/*
 * Loads the SKU, title, variant, brand id and base unit code for a set of product ids within one
 * tenant, keyed by product id, for the report methods that name products.
 */
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

public sealed partial class StockReportService
{
    private async Task<Dictionary<Guid, ProductName>> ProductNamesAsync(
        Guid tenantId,
        IReadOnlyCollection<Guid> ids,
        CancellationToken ct)
    {
        // An id that is missing or belongs to another tenant just has no entry, so callers read
        // the result with GetValueOrDefault or TryGetValue.
        var rows = await _db.Products
            .AsNoTracking()
            .Where(p => p.TenantId == tenantId
                && ids.Contains(p.Id))
            .Select(p => new
            {
                p.Id,
                p.Sku,
                p.Title,
                p.Variant,
                p.BrandId,
                Base = p.Units.Where(u => u.IsBase)
                    .Select(u => u.Code)
                    .FirstOrDefault(),
            })
            .ToListAsync(ct);
        // A product without a base unit gets an empty code. The variant is carried in the record's
        // Edition field.
        return rows.ToDictionary(
            p => p.Id,
            p => new ProductName(
                p.Id,
                p.Sku,
                p.Title,
                p.Variant,
                p.BrandId,
                p.Base ?? string.Empty));
    }
}
