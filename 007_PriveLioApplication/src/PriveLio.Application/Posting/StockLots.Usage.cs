using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Posting;

/// <summary>
/// Reading back the lots a movement, a sale line or a document's lines actually moved.
/// </summary>
public static partial class StockLots
{
    // ---------------------------------------------------------------- read-back

    /// <summary>
    /// The lots a movement touched — read back from the lot ledger, oldest first, with each
    /// one's own date, batch and quantity.
    /// </summary>
    public static async Task<IReadOnlyList<LotSpec>> OfMovementAsync(IStoreDb db, Guid movementId, CancellationToken ct)
    {
        var rows = await db.StockLotMoves.AsNoTracking().Where(m => m.MovementId == movementId)
            .Join(db.StockLots.AsNoTracking(), m => m.LotId, l => l.Id,
                  (m, l) => new { m.OccurredAtUtc, m.Id, m.QtyBase, l.ExpiryDate, l.BatchNo }).ToListAsync(ct);
        return rows.OrderBy(r => r.OccurredAtUtc)
                   .ThenBy(r => r.ExpiryDate.HasValue ? 0 : 1).ThenBy(r => r.ExpiryDate).ThenBy(r => r.BatchNo, StringComparer.Ordinal)
                   .Select(r => new LotSpec(r.ExpiryDate, r.BatchNo, Math.Abs(r.QtyBase))).ToList();
    }

    /// <summary>
    /// The lots a sale's line drew that can still be handed back — what the sale took, less what
    /// the line's returns have already brought back, the newest taken first.
    /// </summary>
    public static async Task<IReadOnlyList<LotSpec>> ReturnableAsync(IStoreDb db, Guid saleId, Guid saleLineId,
        CancellationToken ct)
    {
        var out_ = await db.StockLotMoves.AsNoTracking()
            .Where(m => m.SourceType == "sale" && m.SourceId == saleId && m.SourceLineId == saleLineId && m.QtyBase < 0)
            .Join(db.StockLots.AsNoTracking(), m => m.LotId, l => l.Id,
                  (m, l) => new { m.OccurredAtUtc, m.Id, m.QtyBase, l.ExpiryDate, l.BatchNo })
            .ToListAsync(ct);
        if (out_.Count == 0) return Array.Empty<LotSpec>();
        // Every return of the line.
        var rtn = await db.SaleReturnLines.AsNoTracking().Where(l => l.SaleLineId == saleLineId).Select(l => l.Id).ToListAsync(ct);
        var came = await db.StockLotMoves.AsNoTracking().Where(m => m.SourceType == "sale_return" && m.SourceLineId != null && rtn.Contains(m.SourceLineId!.Value))
            .Join(db.StockLots.AsNoTracking(), m => m.LotId, l => l.Id,
                  (m, l) => new { m.QtyBase, l.ExpiryDate, l.BatchNo })
            .ToListAsync(ct);
        var by = came.GroupBy(x => Lots.Key(x.ExpiryDate, x.BatchNo)).ToDictionary(g => g.Key, g => g.Sum(x => x.QtyBase));
        var left = new List<LotSpec>();
        foreach (var m in out_.OrderByDescending(m => m.OccurredAtUtc).ThenByDescending(m => m.ExpiryDate.HasValue ? 0 : 1)
                  .ThenByDescending(m => m.ExpiryDate).ThenByDescending(m => m.BatchNo, StringComparer.Ordinal))
        {
            var k = Lots.Key(m.ExpiryDate, m.BatchNo);
            var qty = -m.QtyBase;
            var now = Math.Min(qty, by.GetValueOrDefault(k));
            by[k] = by.GetValueOrDefault(k) - now;
            if (qty - now > 0) left.Add(new LotSpec(m.ExpiryDate, m.BatchNo, qty - now));
        }
        return left;
    }

    /// <summary>
    /// Every line's lots of a document — summed per expiry and batch, in the order they were first moved.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Guid, IReadOnlyList<LotDto>>> TakenByLinesAsync(
        IStoreDb db, string sourceType, Guid sourceId, CancellationToken ct)
    {
        var moves = await db.StockLotMoves.AsNoTracking()
            .Where(m => m.SourceType == sourceType && m.SourceId == sourceId && m.SourceLineId != null)
            .Join(db.StockLots.AsNoTracking(), m => m.LotId, l => l.Id,
                  (m, l) => new { m.SourceLineId, m.OccurredAtUtc, m.Id, m.QtyBase, l.ExpiryDate, l.BatchNo })
            .ToListAsync(ct);
        return moves.GroupBy(m => m.SourceLineId!.Value).ToDictionary(g => g.Key, g =>
            (IReadOnlyList<LotDto>)g.OrderBy(m => m.OccurredAtUtc).ThenBy(m => m.ExpiryDate.HasValue ? 0 : 1)
                .ThenBy(m => m.ExpiryDate).ThenBy(m => m.BatchNo, StringComparer.Ordinal)
                .GroupBy(m => (m.ExpiryDate, m.BatchNo))
                .Select(x => new LotDto(x.Key.ExpiryDate, x.Key.BatchNo, Math.Abs(x.Sum(m => m.QtyBase))))
                .Where(x => x.Qty != 0)
                .ToList());
    }
}
