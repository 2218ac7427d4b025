using PriveLio.Contracts.V1;
using PriveLio.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

public sealed partial class StockReportService
{
    public async Task<StockInOutDto> StockInOutAsync(Actor actor, DateOnly from, DateOnly to,
        CancellationToken ct = default)
    {
        actor.Require("stock.view");
        Period(from, to);

        // Every ledger entry from the start of the range, minus duplicates
        // of the same movement: revenue reversals of a sale void and the
        // transfer-document entries of a transfer.
        var all = await _db.InventoryMovements.AsNoTracking()
            .Where(m => m.TenantId == actor.TenantId && m.BusinessDate >= from)
            .Select(m => new { m.ProductId, m.BusinessDate, m.Type, m.SourceType, m.SourceId, m.QtyBase })
            .ToListAsync(ct);
        var movements = all
            .Where(m =>
                // (the Domain has no separate revenue-reversal movement type to skip)
                !((m.Type == MovementType.TransferOut || m.Type == MovementType.TransferIn) &&
                  m.SourceType == "stock_transfer"))
            .ToList();
        var voided = movements
            .Where(m => m.Type is MovementType.SaleVoid or MovementType.PurchaseVoid or MovementType.AdjustmentVoid)
            .Select(m => m.SourceId)
            .ToHashSet();
        movements = movements.Where(m => m.SourceType != "inventory_count" || !voided.Contains(m.SourceId)).ToList();

        // Closing = live balance rolled back past everything after the range;
        // opening = closing minus the net movement in range. Negative live
        // balances pass through, so stock can be negative.
        var balances = await _db.StockBalances.AsNoTracking()
            .Where(b => b.TenantId == actor.TenantId && b.QtyBase != 0)
            .Select(b => new { b.ProductId, b.QtyBase })
            .ToListAsync(ct);
        var latest = balances.GroupBy(b => b.ProductId).ToDictionary(g => g.Key, g => g.Sum(b => b.QtyBase));
        var inRange = movements.Where(m => m.BusinessDate <= to).ToLookup(m => m.ProductId);
        var afterRange = movements.Where(m => m.BusinessDate > to).GroupBy(m => m.ProductId)
            .ToDictionary(g => g.Key, g => g.Sum(m => m.QtyBase));

        var productIds = latest.Keys.Concat(afterRange.Keys).Concat(inRange.Select(g => g.Key)).Distinct().ToList();
        var names = await ProductNamesAsync(actor.TenantId, productIds, ct);

        var rows = new List<StockInOutRowDto>();
        foreach (var pid in productIds)
        {
            decimal closing = latest.GetValueOrDefault(pid) - afterRange.GetValueOrDefault(pid);
            var moves = inRange[pid].ToList();
            if (closing == 0 && moves.Count == 0) continue;
            decimal inn = moves.Where(m => m.QtyBase > 0).Sum(m => m.QtyBase);
            decimal outt = -moves.Where(m => m.QtyBase < 0).Sum(m => m.QtyBase);
            decimal sold = -moves.Where(m => m.Type is MovementType.Sale or MovementType.SaleVoid)
                .Sum(m => m.QtyBase);
            var p = names[pid];
            rows.Add(new StockInOutRowDto(pid, p.Sku, p.Title, p.Edition, p.Base, closing - (inn - outt), inn, outt, sold, closing));
        }
        rows = rows.OrderBy(r => r.Title).ThenBy(r => r.Sku).ToList();
        return new StockInOutDto(from, to, rows,
            UnitQtyDto.Totals(rows, r => r.BaseUnitCode, r => r.In),
            UnitQtyDto.Totals(rows, r => r.BaseUnitCode, r => r.Out));
    }
}
