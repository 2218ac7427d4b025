using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Posting;

/// <summary>
/// Choosing lots for a move, and checking the lots against the ledger.
/// </summary>
public static partial class StockLots
{
    /// <summary>Checks the lots chosen for a move against the bucket's lots and the line's quantity.</summary>
    /// <remarks>
    /// Returns <c>null</c> when nothing was chosen; raises when the product tracks no expiry dates,
    /// when a lot is chosen twice, missing or short, or when the chosen quantities do not add up to
    /// the line's.
    /// </remarks>
    public static async Task<IReadOnlyList<LotSpec>?> ChosenAsync(IStoreDb db, StockLedger stock, Guid locationId,
        Guid productId, StockState state, string label, IReadOnlyList<LotInput> chosen, decimal baseQty, string field, CancellationToken ct)
    {
        if (chosen is null || chosen.Count == 0)
        {
            return null;
        }
        if (!await stock.TracksLotsAsync(productId, ct))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { [field] = $"'{label}' does not track expiry dates, so it has no lots to choose from." });
        var lots = await AtAsync(db, locationId, productId, state, ct);
        var result = new List<LotSpec>();
        var taken = new HashSet<string>();
        foreach (var spec in chosen)
        {
            var key = Lots.Key(spec.ExpiryDate, spec.BatchNo);
            var lot = lots.FirstOrDefault(l => l.LotKey == key);
            var fault =
                spec.Qty <= 0 || Math.Round(spec.Qty, 3) != spec.Qty ? $"Each lot chosen for '{label}' needs a quantity above 0." :
                !taken.Add(key) ? $"The lot {Lots.Words(spec.ExpiryDate, spec.BatchNo)} of '{label}' is chosen twice." :
                lot is null || lot.QtyBase <= 0 ? $"'{label}' has no lot {Lots.Words(spec.ExpiryDate, spec.BatchNo)} here any more. Choose the lot again." :
                lot.QtyBase < spec.Qty ? $"The lot {Lots.Words(spec.ExpiryDate, spec.BatchNo)} of '{label}' holds {Qty.Format(lot.QtyBase)}; {Qty.Format(spec.Qty)} cannot be taken from it." : null;
            if (fault is not null) throw new DomainException("stock.lot_unavailable", fault,
                new Dictionary<string, object?> { [field] = fault, ["productId"] = productId });
            result.Add(new LotSpec(lot!.ExpiryDate, lot.BatchNo, spec.Qty));
        }
        if (result.Sum(x => x.Qty) != baseQty)
        {
            var fault = $"The lots chosen for '{label}' add up to {Qty.Format(result.Sum(x => x.Qty))}; the line takes {Qty.Format(baseQty)}.";
            throw new DomainException("stock.lot_unavailable", fault,
                new Dictionary<string, object?> { [field] = fault, ["productId"] = productId });
        }
        return result;
    }

    /// <summary>
    /// How a tracked product's lots and its ledger disagree, per location and state: the quantity
    /// the ledger holds and the quantity the lots hold. <b>Empty when they agree.</b>
    /// </summary>
    public static async Task<IReadOnlyList<(Guid ProductId, Guid LocationId, StockState State, decimal Ledger, decimal InLots)>> DifferencesAsync(
        IStoreDb db, CancellationToken ct)
    {
        var tracked = await db.Products.AsNoTracking().Where(p => p.TrackExpiry && p.Kind == ProductKind.Goods)
            .Select(p => p.Id).ToListAsync(ct);
        var balances = await db.StockBalances.AsNoTracking().Where(b => tracked.Contains(b.ProductId)).ToListAsync(ct);
        var lots = await db.StockLots.AsNoTracking().Where(l => tracked.Contains(l.ProductId)).ToListAsync(ct);
        return balances.Select(b => (b.ProductId, b.LocationId, b.State)).Concat(lots.Select(l => (l.ProductId, l.LocationId, l.State)))
            .Distinct()
            .Select(k => (ProductId: k.ProductId, LocationId: k.LocationId, State: k.State,
                          Ledger: balances.Where(b => b.ProductId == k.ProductId && b.LocationId == k.LocationId && b.State == k.State).Sum(b => b.QtyBase),
                          InLots: lots.Where(l => l.ProductId == k.ProductId && l.LocationId == k.LocationId && l.State == k.State).Sum(l => l.QtyBase)))
            .Where(x => x.Ledger != x.InLots)
            .ToList();
    }
}
