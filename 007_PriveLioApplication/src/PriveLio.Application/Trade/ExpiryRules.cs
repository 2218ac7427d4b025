using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Inventory;

namespace PriveLio.Application.Trade;

/// <summary>
/// Store expiry policy logic. Finding the expired items is deterministic and produces
/// the shared "Words" statement so every consumer of it sees the same text.
/// </summary>
public static class ExpiryRules
{
    /// <summary>The current in-stock items (positive on-hand in base units) of tracked, non-service
    /// products that are past their expiry date. When <paramref name="locationId"/> is given,
    /// only lots in that location count. Deterministic; no model inference.</summary>
    public static async Task<IReadOnlyList<ExpiredItemDto>> ExpiredAsync(
        IStoreDb db, IEnumerable<Product> products, DateOnly today, CancellationToken ct, Guid? locationId = null)
    {
        var tracked = products
            .Where(p => p.TrackExpiry && p.Kind != ProductKind.NonStock)
            .GroupBy(p => p.Id).Select(g => g.First()).ToList();
        if (tracked.Count == 0) return [];

        var ids = tracked.Select(p => p.Id).ToList();
        var lots = await db.StockLots.AsNoTracking()
            .Where(l => ids.Contains(l.ProductId) && l.State == StockState.Sellable && l.QtyBase > 0
                && l.ExpiryDate != null && l.ExpiryDate < today && (locationId == null || l.LocationId == locationId))
            .ToListAsync(ct);

        var items = new List<ExpiredItemDto>();
        foreach (var p in tracked)
        {
            var pl = lots.Where(l => l.ProductId == p.Id).ToList();
            if (pl.Count == 0) continue;
            var earliest = Lots.Fefo(pl).First();
            var unit = p.Units.FirstOrDefault(u => u.IsBase)?.Code ?? "";
            items.Add(new ExpiredItemDto(p.Id, p.DisplayName, pl.Sum(l => l.QtyBase), unit,
                earliest.ExpiryDate!.Value, earliest.FirstSourceNumber, earliest.BatchNo));
        }
        return items;
    }

    /// <summary>One summary statement that preserves the lowercase semantic term "expired".</summary>
    public static string Words(IReadOnlyList<ExpiredItemDto> items) =>
        string.Join(' ', items.Select(i =>
            $"{i.Name}: {i.ExpiredQty.ToString("#,##0.###", CultureInfo.InvariantCulture)} {i.BaseUnitCode} in stock "
            + $"expired on {i.ExpiredOn:dd-MM-yyyy}" + (i.BatchNo is null ? "" : $" (batch {i.BatchNo})")
            + (i.ReceiptNumber is null ? "." : $", received on {i.ReceiptNumber}.")));

    public static Dictionary<string, object?> Details(IReadOnlyList<ExpiredItemDto> items, string rule) =>
        new() { ["rule"] = rule, ["items"] = items, ["productIds"] = items.Select(i => i.ProductId).ToList() };
}
