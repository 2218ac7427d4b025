/*
 * Builds three reports from stock balances and stock movements: a per-warehouse, per-product stock
 * snapshot, a listing of movements with in and out totals, and the products with no recent
 * outbound movement. GetStockAsync reads current balances as they stand for today or later. For an
 * earlier date it starts from the current balances and undoes every movement dated after that
 * date. All three methods scope their queries to the actor's tenant. The snapshot and slow-moving
 * reports apply the same product filter, in which explicit product ids take precedence over
 * lottery ids. No method calls another; each runs its own queries.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

// Moved out of desktop/.../StockReportService.cs: a stock report over another schema (StockMovements, Warehouses,
// StockReportDto) and two alternates of StockInOutAsync and SlowMovingAsync, which other pieces hold.
public sealed partial class StockReportService
{
    // ══════════════════════════════════════════════════════════════════════
    // STOCK REPORT
    // ══════════════════════════════════════════════════════════════════════

    public async Task<StockReportDto> GetStockAsync(
        Actor actor,
        DateOnly? asOf,
        IReadOnlyList<Guid>? warehouseIds,
        IReadOnlyList<Guid>? productIds,
        IReadOnlyList<Guid>? lotteryIds,
        bool onlyNonZero,
        CancellationToken ct = default)
    {
        // Default: cierre de hoy en Nicaragua
        asOf ??= DateOnly.FromDateTime(DateTime.UtcNow.AddHours(-6));

        // Base: products del tenant
        var products = db.Products.AsNoTracking().Where(p => p.TenantId == actor.TenantId);
        // If both lists are given, only productIds applies. An empty list counts as no filter.
        if (productIds is { Count: > 0 }) products = products.Where(p => productIds.Contains(p.Id));
        else if (lotteryIds is { Count: > 0 })
            products = products.Where(p => p.LotteryId != null && lotteryIds.Contains(p.LotteryId!.Value));

        // Mode: snapshot (asOf ≥ hoy → stock_balances; anterior → ajuste con movements)
        var today = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(-6));
        // These totals are filled by whichever branch runs and returned together with the rows.
        decimal stock = 0;
        decimal value = 0;
        var skuCount = 0;
        var rows = new List<StockReportRow>();

        // An asOf later than today is handled like today, because no movements are reversed.
        if (asOf.Value >= today)
        {
            // Snapshot actual
            var balQuery = db.StockBalances.AsNoTracking()
                .Where(b => b.TenantId == actor.TenantId);
            // The warehouse filter applies only when the list is non-empty. Otherwise every
            // warehouse of the tenant is included.
            if (warehouseIds is { Count: > 0 }) balQuery = balQuery.Where(b => warehouseIds.Contains(b.WarehouseId));

            // The inner join drops any balance whose product was excluded above, so the product
            // and lottery filters narrow the balances as well.
            var joined = from b in balQuery
                         join p in products on b.ProductId equals p.Id
                         select new { Balance = b, Product = p };
            var fullList = await joined.ToListAsync(ct);
            // onlyNonZero keeps only positive quantities, so negative balances are dropped as well
            // as zero ones.
            var filtered = onlyNonZero ? fullList.Where(x => x.Balance.QtyOnHand > 0) : fullList;

            // Warehouse info lookup
            var whIds = filtered.Select(x => x.Balance.WarehouseId).Distinct().ToList();
            // Only warehouses present in the kept rows are looked up. An unknown warehouse shows
            // as "?" with a null code.
            var warehouses = await db.Warehouses
                .Where(w => whIds.Contains(w.Id))
                .Select(w => new { w.Id, w.Name, w.Code })
                .ToDictionaryAsync(w => w.Id, ct);

            // Value uses each product's current CostPrice, not the cost at the time the stock came
            // in.
            stock = filtered.Sum(x => (decimal?)x.Balance.QtyOnHand) ?? 0;
            value = filtered.Sum(x => (decimal?)(x.Balance.QtyOnHand * x.Product.CostPrice)) ?? 0;
            // A product held in two warehouses gives two rows but counts once here.
            skuCount = filtered.Select(x => x.Balance.ProductId).Distinct().Count();
            // Rows are ordered by value, highest first.
            rows = filtered.Select(x => new StockReportRow(
                WarehouseId: x.Balance.WarehouseId,
                WarehouseName: warehouses.TryGetValue(x.Balance.WarehouseId, out var wh) ? wh.Name : "?",
                WarehouseCode: wh?.Code,
                ProductId: x.Product.Id,
                ProductCode: x.Product.Code,
                ProductName: x.Product.Name,
                BaseUnitCode: x.Product.BaseUnitCode,
                QtyOnHand: x.Balance.QtyOnHand,
                ReservedQty: x.Balance.ReservedQty,
                MinQty: x.Balance.MinQty,
                MaxQty: x.Balance.MaxQty,
                CostPrice: x.Product.CostPrice,
                SalePrice: x.Product.SalePrice,
                Value: x.Balance.QtyOnHand * x.Product.CostPrice,
                LastUpdatedAt: x.Balance.LastUpdatedAt
            )).OrderByDescending(r => r.Value).ToList();
        }
        else
        {
            // Histórico: partir de StockBalances y revertir movements posteriores a asOf
            var balQuery = db.StockBalances.AsNoTracking().Where(b => b.TenantId == actor.TenantId);
            // The same warehouse filter as the movement query below, so each reversal lines up
            // with a balance row.
            if (warehouseIds is { Count: > 0 }) balQuery = balQuery.Where(b => warehouseIds.Contains(b.WarehouseId));

            var joined = from b in balQuery
                         join p in products on b.ProductId equals p.Id
                         select new { Balance = b, Product = p };
            var fullList = await joined.ToListAsync(ct);

            // Ajuste: invertir movements posteriores al asOf
            var tomorrow = asOf.Value.AddDays(1);
            // Every movement from the day after asOf onward is loaded, with no upper date bound,
            // so the whole change since that date is undone.
            var movements = await db.StockMovements.AsNoTracking()
                .Where(m => m.TenantId == actor.TenantId && m.BusinessDate >= tomorrow &&
                           (warehouseIds == null || warehouseIds.Count == 0 || warehouseIds.Contains(m.WarehouseId)))
                .Select(m => new { m.ProductId, m.WarehouseId, m.Type, m.Qty })
                .ToListAsync(ct);
            // Reverse: IN = -qty, OUT = +qty (al pasado)
            var revMap = movements.GroupBy(m => new { m.ProductId, m.WarehouseId })
                .ToDictionary(g => g.Key, g => g.Sum(m => m.Type == MovementType.IN || m.Type == MovementType.COUNT_UP ? -m.Qty : m.Qty));

            // With no warehouse filter, every warehouse is loaded for the name lookup.
            var warehouses = await db.Warehouses
                .Where(w => warehouseIds == null || warehouseIds.Count == 0 || warehouseIds.Contains(w.Id))
                .Select(w => new { w.Id, w.Name, w.Code }).ToDictionaryAsync(w => w.Id, ct);

            stock = 0; value = 0;
            var tmpRows = new List<StockReportRow>();
            foreach (var x in fullList)
            {
                // The anonymous key has the same property names and order as the grouping key, so
                // equality matches. A pair without later movements gets 0.
                var adj = revMap.GetValueOrDefault(new { x.Balance.ProductId, x.Balance.WarehouseId });
                // Example: a current balance of 10, with an IN of 4 and an OUT of 3 after asOf,
                // gives adj = -4 + 3 = -1, so 9 at that date. Any type other than IN or COUNT_UP
                // is added back.
                decimal qtyAtDate = x.Balance.QtyOnHand + adj;
                // The non-zero filter uses the reconstructed quantity, not the current one.
                if (onlyNonZero && qtyAtDate <= 0) continue;

                // Only kept rows add to the totals.
                stock += qtyAtDate;
                value += qtyAtDate * x.Product.CostPrice;
                var wh = warehouses.GetValueOrDefault(x.Balance.WarehouseId);
                // Reserved, min, max and last-updated come from the current balance and are not
                // reconstructed.
                tmpRows.Add(new StockReportRow(
                    x.Balance.WarehouseId, wh?.Name ?? "?", wh?.Code,
                    x.Product.Id, x.Product.Code, x.Product.Name, x.Product.BaseUnitCode,
                    qtyAtDate, x.Balance.ReservedQty, x.Balance.MinQty, x.Balance.MaxQty,
                    x.Product.CostPrice, x.Product.SalePrice,
                    qtyAtDate * x.Product.CostPrice, x.Balance.LastUpdatedAt));
            }
            rows = tmpRows.OrderByDescending(r => r.Value).ToList();
            // Computed after the filter, so it counts only products with a kept row.
            skuCount = rows.Select(r => r.ProductId).Distinct().Count();
        }

        // The date is returned as a yyyy-MM-dd string.
        return new StockReportDto(
            AsOf: asOf.Value.ToString("yyyy-MM-dd"),
            TotalStock: stock,
            TotalValue: value,
            SkuCount: skuCount,
            Rows: rows);
    }

    // ══════════════════════════════════════════════════════════════════════
    // STOCK IN/OUT (Entrada y Salida)
    // ══════════════════════════════════════════════════════════════════════

    public async Task<StockInOutDto> GetStockInOutAsync(
        Actor actor,
        DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        // Both ends of the range are inclusive. A range with `to` before `from` simply matches
        // nothing.
        var movQ = db.StockMovements.AsNoTracking().Where(m => m.TenantId == actor.TenantId &&
                                                               m.BusinessDate >= from && m.BusinessDate <= to);

        var raw = await movQ.Select(m => new
        {
            m.ProductId, m.WarehouseId, m.BusinessDate, m.Type, m.ReferenceType, m.ReferenceId, m.Qty
        }).ToListAsync(ct);

        // Join con products y warehouses
        var byProductIds = raw.Select(m => m.ProductId).Distinct().ToList();
        // These ids drive the name lookups, so only products and warehouses that actually moved
        // are loaded.
        var byWarehouseIds = raw.Select(m => m.WarehouseId).Distinct().ToList();

        // This lookup is keyed by the ids of the tenant's movements and has no tenant filter of
        // its own.
        var productMap = await db.Products
            .Where(p => byProductIds.Contains(p.Id))
            .Select(p => new { p.Id, p.Code, p.Name, p.LotteryId })
            .ToDictionaryAsync(p => p.Id, ct);

        var warehouseMap = await db.Warehouses
            .Where(w => byWarehouseIds.Contains(w.Id))
            .Select(w => new { w.Id, w.Name })
            .ToDictionaryAsync(w => w.Id, ct);

        // These totals are updated inside the Select lambda. They are complete only because ToList
        // runs the projection before the return reads them.
        decimal totalIn = 0, totalOut = 0;
        var movementRows = raw.OrderByDescending(m => m.BusinessDate).Select(m =>
        {
            // Only IN and OUT count toward the totals and the QtyIn and QtyOut columns. Count
            // adjustments appear as rows with 0 in both.
            var isIn = m.Type == MovementType.IN;
            var isOut = m.Type == MovementType.OUT;
            if (isIn) totalIn += m.Qty; else if (isOut) totalOut += m.Qty;
            var p = productMap.GetValueOrDefault(m.ProductId);
            var w = warehouseMap.GetValueOrDefault(m.WarehouseId);
            // The label is for display. Kind keeps the raw enum name.
            var typeLabel = m.Type switch
            {
                MovementType.IN => "Entrada",
                MovementType.OUT => "Salida",
                MovementType.COUNT_UP => "+Conteo",
                MovementType.COUNT_DOWN => "-Conteo",
                _ => m.Type.ToString()
            };
            return new StockInOutRow(
                ProductId: m.ProductId,
                ProductCode: p?.Code,
                ProductName: p?.Name ?? "?",
                WarehouseId: m.WarehouseId,
                WarehouseName: w?.Name ?? "?",
                BusinessDate: m.BusinessDate.ToString("yyyy-MM-dd"),
                Kind: m.Type.ToString(),
                KindLabel: typeLabel,
                ReferenceType: m.ReferenceType.ToString(),
                ReferenceId: m.ReferenceId.ToString(),
                QtyIn: isIn ? m.Qty : 0,
                QtyOut: isOut ? m.Qty : 0);
        }).ToList();

        // Net is IN minus OUT and excludes count adjustments.
        return new StockInOutDto(
            From: from.ToString("yyyy-MM-dd"),
            To: to.ToString("yyyy-MM-dd"),
            TotalIn: totalIn,
            TotalOut: totalOut,
            Net: totalIn - totalOut,
            Movements: movementRows);
    }

    // ══════════════════════════════════════════════════════════════════════
    // SLOW MOVING
    // ══════════════════════════════════════════════════════════════════════

    public async Task<SlowMovingDto> GetSlowMovingAsync(
        Actor actor,
        int sinceDays,
        IReadOnlyList<Guid>? warehouseIds,
        IReadOnlyList<Guid>? productIds,
        IReadOnlyList<Guid>? lotteryIds,
        bool onlyWithStock,
        CancellationToken ct = default)
    {
        // Windows shorter than 30 days are raised to 30.
        if (sinceDays < 30) sinceDays = 30;
        // Example: with sinceDays = 30, the cutoff is today's business date minus 30 days.
        var cutoff = DateOnly.FromDateTime(DateTime.UtcNow.AddHours(-6).AddDays(-sinceDays));

        // Same product filter precedence as GetStockAsync.
        var products = db.Products.AsNoTracking().Where(p => p.TenantId == actor.TenantId);
        if (productIds is { Count: > 0 }) products = products.Where(p => productIds.Contains(p.Id));
        else if (lotteryIds is { Count: > 0 })
            products = products.Where(p => p.LotteryId != null && lotteryIds.Contains(p.LotteryId!.Value));

        // Último OUT por producto
        var outQ = db.StockMovements.AsNoTracking()
            .Where(m => m.TenantId == actor.TenantId && m.Type == MovementType.OUT &&
                        (warehouseIds == null || warehouseIds.Count == 0 || warehouseIds.Contains(m.WarehouseId)))
            .GroupBy(m => m.ProductId)
            .Select(g => new { ProductId = g.Key, LastOut = g.Max(m => m.BusinessDate) });

        // Stock actual por producto
        var stockMap = await db.StockBalances.AsNoTracking()
                .Where(b => b.TenantId == actor.TenantId &&
                            (warehouseIds == null || warehouseIds.Count == 0 || warehouseIds.Contains(b.WarehouseId)))
                .GroupBy(b => b.ProductId)
                .Select(g => new { ProductId = g.Key, Qty = g.Sum(b => b.QtyOnHand) })
                .ToDictionaryAsync(x => x.ProductId, x => x.Qty, ct);

        // The left join keeps products that never had an OUT movement. Others stay only if their
        // last OUT is on or before the cutoff. With a cutoff of day D, a last OUT on D is kept and
        // one on D+1 is dropped.
        var joined = from p in products
                     join o in outQ on p.Id equals o.ProductId into outs
                     from o in outs.DefaultIfEmpty()
                     where o == null || o.LastOut <= cutoff
                     select new
                     {
                         // DaysSince is int.MaxValue for products that never went out, so the
                         // descending sort puts them first.
                         Product = p,
                         LastOut = o == null ? (DateOnly?)null : o.LastOut,
                         DaysSince = o == null ? int.MaxValue : DateOnly.FromDateTime(DateTime.UtcNow.AddHours(-6)).DayNumber - o.LastOut.DayNumber
                     };

        // Products whose summed quantity across the selected warehouses is positive. Stock is
        // summed per product, not per warehouse.
        var stockIds = stockMap.Where(kv => kv.Value > 0).Select(kv => kv.Key).ToList();
        // With onlyWithStock, the positive-stock ids are sent into the query as a list.
        var filtered = onlyWithStock ? joined.Where(x => stockIds.Contains(x.Product.Id)) : joined;

        // Sorting and the 500-row cap run in the database before materialising. Stock and value
        // are then filled in from the in-memory map, with 0 for products that have no balance.
        var rows = (await filtered.OrderByDescending(x => x.DaysSince).Take(500).ToListAsync(ct)).Select(x => new SlowMovingRow(
            ProductId: x.Product.Id,
            ProductCode: x.Product.Code,
            ProductName: x.Product.Name,
            BaseUnitCode: x.Product.BaseUnitCode,
            StockNow: stockMap.GetValueOrDefault(x.Product.Id),
            Value: stockMap.GetValueOrDefault(x.Product.Id) * x.Product.CostPrice,
            LastOut: x.LastOut?.ToString("yyyy-MM-dd"),
            DaysSince: x.DaysSince,
            LotteryId: x.Product.LotteryId
        )).ToList();

        // The never-moved count and the value total cover only the rows returned, after the 500
        // cap.
        var zeroMovCount = rows.Count(r => r.LastOut == null);
        // ProductCount is the number of returned rows, which is at most 500.
        return new SlowMovingDto(
            SinceDays: sinceDays,
            ProductCount: rows.Count,
            ZeroMovementCount: zeroMovCount,
            TotalValue: rows.Sum(r => r.Value),
            Rows: rows);
    }
}
