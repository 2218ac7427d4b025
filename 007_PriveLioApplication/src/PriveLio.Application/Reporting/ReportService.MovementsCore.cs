using PriveLio.Contracts.V1;
using PriveLio.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

using static PriveLio.Application.Trade.SaleService;

namespace PriveLio.Application.Reporting;

/// <summary>
/// Read-side reporting queries.
/// </summary>
public sealed partial class ReportService
{
    private async Task<IReadOnlyList<MovementDto>> MovementsCoreAsync(
        Actor actor, Guid productId, int take, CancellationToken ct = default)
    {
        actor.Require("stock.view");
        // Load the product's history in chronological order so the running balance is complete,
        // then flip to newest-first and keep only the newest `take` rows.
        var newest = await _db.InventoryMovements.AsNoTracking()
            .Where(m => m.ProductId == productId && m.TenantId == actor.TenantId)
            .OrderBy(m => m.OccurredAtUtc).ThenBy(m => m.Id)
            .ToListAsync(ct);
        var names = await SourceNumbersAsync(newest.Select(m => m.SourceId).Distinct().ToList(), ct);
        decimal balance = 0;
        var mapped = new List<MovementDto>(newest.Count);
        foreach (var m in newest)
        {
            if (m.State == StockState.Sellable) balance += m.QtyBase;
            mapped.Add(new MovementDto(m.Id, m.OccurredAtUtc, m.BusinessDate, Snake(m.Type), (StockStateDto)m.State,
                m.QtyBase, m.Value, m.UnitCode, m.UnitQty, m.SourceType,
                names.GetValueOrDefault(m.SourceId, string.Empty), balance));
        }
        mapped.Reverse(); // newest first for the stock card
        return mapped.Take(Math.Clamp(take, 1, 1000)).ToList();
    }
}
