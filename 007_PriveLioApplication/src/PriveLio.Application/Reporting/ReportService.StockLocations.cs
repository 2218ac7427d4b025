/*
 * Builds two paged inventory reports: current stock balances per product and location, and a
 * history of stock movements. Both apply one access rule: an actor below manager rank only ever
 * sees their own location, whatever location filter is passed in. Balances get product and
 * location names through Include in a single query. Movements load one page of rows first, then
 * fetch product, location and staff names in three batched lookups keyed by the ids on that page.
 */
using PriveLio.Domain.Inventory; using PriveLio.Application.Persistence; using PriveLio.Contracts.V1; using Microsoft.EntityFrameworkCore; namespace PriveLio.Application.Reporting;
public sealed partial class ReportService {
    public async Task<Paged<StockBalanceDto>> GetStockBalancesAsync(Actor actor, Guid? locationId, Guid? productId, bool onlyLowStock, int page, int pageSize, CancellationToken ct) {
        var query = db.StockBalances.AsNoTracking().Include(x => x.Product).Include(x => x.Location).AsQueryable();
        // The caller's locationId is overwritten here, so a non-manager cannot widen the report to
        // other locations.
        if (!actor.IsManagerOrAbove) locationId = actor.LocationId;
        if (locationId is not null) query = query.Where(x => x.LocationId == locationId);
        if (productId is not null) query = query.Where(x => x.ProductId == productId);
        // The comparison is inclusive: quantity 5 with a threshold of 5 counts as low stock.
        if (onlyLowStock) query = query.Where(x => x.Quantity <= x.Product!.MinimumStockThreshold);
        // Pages are 1-based: page 3 with pageSize 20 skips 40 rows and takes the next 20.
        var rows = await query.OrderBy(x => x.Product!.Name).Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        // The total is counted on the filtered query before Skip/Take, so it covers every matching
        // row, not just this page.
        return new(rows.Select(x => new StockBalanceDto(x.ProductId, x.Product!.Name, x.LocationId, x.Location!.Name, x.Quantity, x.Product.MinimumStockThreshold)).ToList(), await query.CountAsync(ct));
    }

    public async Task<Paged<StockMovementRowDto>> GetStockMovementsAsync(
        Actor actor, string? type, DateOnly? from, DateOnly? to,
        Guid? productId, Guid? locationId, Guid? staffId,
        int page, int pageSize, CancellationToken ct) {

        var query = db.InventoryMovements.AsNoTracking().AsQueryable();

        if (!actor.IsManagerOrAbove)
            locationId = actor.LocationId;

        if (type is not null) query = query.Where(x => x.Type == type);
        // Both date bounds cover whole days: from starts at midnight and to runs through
        // TimeOnly.MaxValue, so movements on the to date are included.
        if (from is { } f) query = query.Where(x => x.CompletedAt >= f.ToDateTime(TimeOnly.MinValue));
        if (to is { } t) query = query.Where(x => x.CompletedAt <= t.ToDateTime(TimeOnly.MaxValue));
        if (productId is not null) query = query.Where(x => x.ProductId == productId);
        if (locationId is not null) query = query.Where(x => x.LocationId == locationId);
        if (staffId is not null) query = query.Where(x => x.StaffMemberId == staffId);

        var total = await query.CountAsync(ct);

        var rows = await query
            .OrderByDescending(x => x.CompletedAt)
            .Skip((page - 1) * pageSize)
            .Take(pageSize)
            .ToListAsync(ct);

        var productIds = rows.Select(x => x.ProductId).Distinct().ToList();
        var locationIds = rows.Select(x => x.LocationId).Distinct().ToList();
        // Movements without a staff member are left out, so the staff lookup only queries real
        // ids.
        var staffIds = rows.Where(x => x.StaffMemberId != null).Select(x => x.StaffMemberId!.Value).Distinct().ToList();

        var p = await db.Products.AsNoTracking()
            .Where(x => productIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => new { x.Name, x.Sku, x.Category }, ct);

        var l = await db.StockLocations.AsNoTracking()
            .Where(x => locationIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);

        var s = await db.StaffMembers.AsNoTracking()
            .Where(x => staffIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, x => x.FullName, ct);

        // When a name lookup finds nothing, the product shows "(deleted)", the location an empty
        // string, and the staff column "—".
        var items = rows.Select(x => new StockMovementRowDto(
            x.CompletedAt,
            x.Type,
            p.TryGetValue(x.ProductId, out var pi) ? pi.Name : "(deleted)",
            p.TryGetValue(x.ProductId, out pi) ? pi.Sku : "",
            p.TryGetValue(x.ProductId, out pi) ? (pi.Category ?? "") : "",
            l.TryGetValue(x.LocationId, out var loc) ? loc : "",
            x.Quantity,
            x.StaffMemberId.HasValue && s.TryGetValue(x.StaffMemberId.Value, out var staff) ? staff : "—")).ToList();

        return new(items, total);
    }
}
