using PriveLio.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>Дэлгүүр дотор нэг байрлалын борлуулах боломжтой үлдэгдлийг нэгтгэнэ.</summary>
internal static class ShopFloor
{
    /// <summary>Барааны дугаараар бүлэглэж үлдэгдлийг дээш нэмнэ — N + 1 хүсэлт гаргахгүй байх гол арга.</summary>
    public static async Task<Dictionary<Guid, StockBalance>> SellableAsync(
        IStoreDb db, Guid locationId, IReadOnlyCollection<Guid> productIds, CancellationToken ct)
    {
        var balances = await db.StockBalances.AsNoTracking()
            .Where(b => b.LocationId == locationId && productIds.Contains(b.ProductId)
                        && b.State == StockState.Sellable)
            .ToListAsync(ct);
        return balances.GroupBy(b => b.ProductId)
            .ToDictionary(g => g.Key, g => new StockBalance
            {
                ProductId = g.Key, LocationId = locationId,
                QtyBase = g.Sum(b => b.QtyBase), Value = g.Sum(b => b.Value),
            });
    }
}
