/*
 * Finds the lots a delivery brought into one location, for a supplier return. It queries the
 * delivery receipt's positive purchase movements for the bill's lines, then gathers each
 * movement's lots through StockLots.OfMovementAsync, keeping movement order.
 */
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Application.Trade;

public sealed partial class SupplierReturnService
{
    /// <summary>The lots that a delivery's received movements at one location
    /// carried, oldest movement first; null when none were recorded.</summary>
    private async Task<IReadOnlyList<LotSpec>?> ReceivedLotsAsync(Delivery bill, Guid locationId, CancellationToken ct)
    {
        // String, not the enum.
        var movementIds = await _db.InventoryMovements.AsNoTracking()
            .Where(m => m.SourceType == "purchase"
                && m.SourceId == bill.ReceiptId
                && m.LocationId == locationId
                && m.QtyBase > 0m
                && m.SourceLineId != null
                && bill.LineIds.Contains(m.SourceLineId.Value))
            .OrderBy(m => m.OccurredAtUtc)
            .Select(m => m.Id)
            .ToListAsync(ct);

        // Lots are appended per movement, so earlier receipts' lots come first; one movement may
        // add several lots or none.
        var lots = new List<LotSpec>();
        // Each lookup is awaited before the next, so the shared _db is never used concurrently.
        foreach (var movementId in movementIds)
            lots.AddRange(await StockLots.OfMovementAsync(_db, movementId, ct));

        // Null also results when movements exist but none carries lots, e.g. three untracked
        // receipts.
        return lots.Count == 0 ? null : lots;
    }
}
