using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Posting;

/// <summary>
/// The lot move — where the dated packs <em>behind</em> the counter go when the counter moves.
/// </summary>
public static partial class StockLots
{
    /// <summary>Source type of the one-time build of lots from the stock on hand.</summary>
    public const string Built = "stock_lots_built";
    public const string TrackingOn = "expiry_tracking_on";
    public const string TrackingOff = "expiry_tracking_off";

    /// <summary>The lots of a stock bucket — read from the tracked set, so lots added before saving are found too.</summary>
    public static async Task<List<StockLot>> AtAsync(
        IStoreDb db, Guid locationId, Guid productId, StockState state, CancellationToken ct)
    {
        // Every lot of this bucket — kept and empty alike.
        await db.StockLots.Where(l => l.LocationId == locationId && l.ProductId == productId && l.State == state).LoadAsync(ct);
        return db.StockLots.Local.Where(l => l.LocationId == locationId && l.ProductId == productId && l.State == state).ToList();
    }

    /// <summary>
    /// The lot of a given expiry and batch in a bucket — opened on first sight.
    /// </summary>
    public static StockLot FindOrAdd(IStoreDb db, Guid tenantId, Guid branchId, Guid locationId,
        Guid productId, StockState state, DateOnly? expiry, string? batch, DateOnly businessDate,
        string sourceType, string? sourceNumber, DateTime now, List<StockLot> lots)
    {
        var key = Lots.Key(expiry, batch);
        var lot = lots.FirstOrDefault(l => l.LotKey == key);
        if (lot is null)
        {
            lot = new StockLot
            {
                Id = Ids.New(), TenantId = tenantId, BranchId = branchId,
                LocationId = locationId, ProductId = productId, State = state,
                ExpiryDate = expiry, BatchNo = Lots.CleanBatch(batch), LotKey = key,
                FirstReceivedOn = businessDate, FirstSourceType = sourceType, FirstSourceNumber = sourceNumber,
                CreatedAtUtc = now, UpdatedAtUtc = now,
            };
            db.StockLots.Add(lot);
            lots.Add(lot);
        }
        return lot;
    }

    /// <summary>Builds the lots from the stock on hand once per store and records when it was done.</summary>
    public static async Task EnsureBuiltAsync(IStoreDb db, DateTime nowUtc, CancellationToken ct)
    {
        var settings = await db.StoreSettings.SingleOrDefaultAsync(ct);
        if (settings is null || settings.StockLotsBuiltAtUtc.HasValue)
        {
            return;
        }
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        await BuildFromStockAsync(db, settings.TenantId, settings.BranchId, settings.DefaultLocationId, null,
            DateOnly.FromDateTime(nowUtc.AddHours(5)), nowUtc, Built, ct);
        settings.StockLotsBuiltAtUtc = nowUtc;
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    // ---------------------------------------------------------------- the switch

    /// <summary>Builds the lots of tracked products that hold no stock in lots yet.</summary>
    /// <remarks>
    /// Saleable stock is split over the newest dated receipts of the product, each part getting the
    /// date and batch it was received with; what no dated receipt covers, and stock in any other
    /// state, goes into the undated lot. Returns the number of lots opened.
    /// </remarks>
    public static async Task<int> BuildFromStockAsync(IStoreDb db, Guid tenantId, Guid branchId,
        Guid defaultLocationId, Guid? only, DateOnly today, DateTime nowUtc, string sourceType,
        CancellationToken ct)
    {
        var products = await db.Products.AsNoTracking()
            .Where(p => p.TenantId == tenantId && p.TrackExpiry && p.Kind == ProductKind.Goods)
            .Where(p => only == null || p.Id == only).Select(p => p.Id).ToListAsync(ct);
        if (products.Count == 0) return 0;
        var withLots = (await db.StockLots.AsNoTracking().Where(l => products.Contains(l.ProductId) && l.QtyBase != 0)
            .Select(l => l.ProductId).Distinct().ToListAsync(ct)).ToHashSet();
        var balances = await db.StockBalances.AsNoTracking()
            .Where(b => products.Contains(b.ProductId) && b.QtyBase > 0).ToListAsync(ct);
        var places = await db.Locations.AsNoTracking()
            .ToDictionaryAsync(l => l.Id, l => l.Code, ct);

        var received = await (
            from l in db.PurchaseReceiptLines.AsNoTracking()
            join r in db.PurchaseReceipts.AsNoTracking() on l.ReceiptId equals r.Id
            where products.Contains(l.ProductId) && l.ExpiryDate != null && r.Status != DocumentStatus.Voided
            select new { l.ProductId, l.BaseQty, Expiry = l.ExpiryDate!.Value, l.BatchNo, l.LineNo,
                         Number = r.Number, r.BusinessDate, r.PostedAtUtc }).ToListAsync(ct);

        var built = 0;
        foreach (var productId in products.Where(p => !withLots.Contains(p)))
        {
            var prep = balances.Where(b => b.ProductId == productId).ToList();
            if (prep.Count == 0) continue;
            // Saleable stock, the default location's last, the rest by location code.
            var source = prep.Where(s => s.State == StockState.Sellable)
                             .OrderBy(b => b.LocationId == defaultLocationId ? 1 : 0)
                             .ThenBy(b => places.GetValueOrDefault(b.LocationId), StringComparer.Ordinal)
                             .ToList();
            var total = source.Sum(b => b.QtyBase);

            // The dated receipts, newest first, cut to the saleable quantity on hand.
            var onFile = received.Where(r => r.ProductId == productId)
                .OrderByDescending(r => r.BusinessDate).ThenByDescending(r => r.PostedAtUtc).ThenBy(r => r.LineNo)
                .Select(r => (r.Expiry, r.BatchNo, Qty: r.BaseQty, r.BusinessDate, r.Number)).ToList();
            var entries = new List<(DateOnly Expiry, string? Batch, decimal Qty, DateOnly On, string? Number)>();
            var want = total;
            foreach (var r in onFile)
            {
                if (want <= 0) break;
                var g = Math.Min(want, r.Qty);
                entries.Add((r.Expiry, r.BatchNo, g, r.BusinessDate, r.Number));
                want -= g;
            }
            var ei = 0;
            var owed = entries.Count > 0 ? entries[0].Qty : 0m;
            foreach (var b in source)
            {
                var lots = await AtAsync(db, b.LocationId, b.ProductId, b.State, ct);
                var need = b.QtyBase;

                // The dated packs, each lot getting the date it was received with.
                while (need > 0 && ei < entries.Count)
                {
                    var spec = entries[ei];
                    var grab = Math.Min(need, owed);
                    built += AddToLot(db, tenantId, branchId, b, spec.Expiry, spec.Batch, grab, spec.On, spec.Number,
                        nowUtc, sourceType, productId, lots);
                    need -= grab;
                    owed -= grab;
                    if (owed == 0 && ++ei < entries.Count) owed = entries[ei].Qty;
                }
                // What no dated receipt covers is undated.
                if (need > 0)
                {
                    built += AddToLot(db, tenantId, branchId, b, null, null, need, today, null,
                        nowUtc, sourceType, productId, lots);
                }
            }
            // Stock in any other state keeps a single undated lot.
            foreach (var b in prep.Where(s => s.State != StockState.Sellable))
            {
                var lots = await AtAsync(db, b.LocationId, b.ProductId, b.State, ct);
                built += AddToLot(db, tenantId, branchId, b, null, null, b.QtyBase, today, null,
                    nowUtc, sourceType, productId, lots);
            }
        }
        return built;
    }

    /// <summary>Adds a quantity to a bucket's lot and writes its move; returns how many lots it opened.</summary>
    internal static int AddToLot(IStoreDb db, Guid tenantId, Guid branchId, StockBalance bucket, DateOnly? expiry,
        string? batch, decimal qty, DateOnly on, string? number, DateTime now, string sourceType, Guid productId,
        List<StockLot> lots)
    {
        var before = lots.Count;
        var add = FindOrAdd(db, tenantId, branchId, bucket.LocationId, bucket.ProductId, bucket.State,
            expiry, batch, on, number is null ? sourceType : "purchase", number, now, lots);
        add.QtyBase += qty;
        db.StockLotMoves.Add(new StockLotMove { Id = Ids.New(), TenantId = tenantId, LotId = add.Id,
            ProductId = bucket.ProductId, LocationId = bucket.LocationId, State = bucket.State,
            QtyBase = qty, SourceType = sourceType, SourceId = productId, OccurredAtUtc = now,
            BusinessDate = on });
        return lots.Count - before;
    }

    /// <summary>Turns tracking off: every lot of the product still holding stock is drawn to zero, with a move each.</summary>
    public static async Task ClearAsync(IStoreDb db, Guid tenantId, Guid productId, DateOnly today,
        DateTime nowUtc, CancellationToken ct)
    {
        await db.StockLots.Where(l => l.ProductId == productId).LoadAsync(ct);
        foreach (var lot in db.StockLots.Local.Where(l => l.ProductId == productId && l.QtyBase != 0).ToList())
        {
            db.StockLotMoves.Add(new StockLotMove { Id = Ids.New(), TenantId = tenantId, LotId = lot.Id,
                ProductId = productId, LocationId = lot.LocationId, State = lot.State,
                QtyBase = -lot.QtyBase, SourceType = TrackingOff, SourceId = productId,
                OccurredAtUtc = nowUtc, BusinessDate = today });

            lot.QtyBase = 0;
            lot.UpdatedAtUtc = nowUtc;
        }
    }
}
