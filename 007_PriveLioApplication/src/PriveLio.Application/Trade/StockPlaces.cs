using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>The name a stock place is shown by in events and messages.</summary>
public static class StockPlaces
{
    public static async Task<string> NameAsync(IStoreDb db, Guid locationId, CancellationToken ct)
        => await db.Locations.AsNoTracking().Where(l => l.Id == locationId).Select(l => l.Name).SingleOrDefaultAsync(ct)
           ?? string.Empty;
}

/// <summary>Services and charges carry no stock: no document that moves stock may take one.</summary>
public static class NonStockItems
{
    public static Product RequireStocked(Product product, string verb)
        => product.Kind != ProductKind.NonStock ? product
            : throw new DomainException("product.non_stock",
                $"'{product.DisplayName}' is a service or charge: it carries no stock, so it cannot be {verb}.",
                new Dictionary<string, object?> { ["productId"] = product.Id });
}
