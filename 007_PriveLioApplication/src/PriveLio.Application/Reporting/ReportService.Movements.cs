using PriveLio.Contracts.V1;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

// Moved out of ReportService.Journal.cs: the same job as MovementsCoreAsync, written against another
// schema (a `Movements` set with QtyDelta, SourceTxId, CountSessionId).
public sealed partial class ReportService
{
    /// <summary>Stock movements, newest first — every sale, delivery, count, adjustment.</summary>
    public async Task<IReadOnlyList<MovementDto>> MovementsAsync(Actor actor, DateTime? since, Guid productId, int take, CancellationToken ct)
    {
        actor.Require(Perms.ReportsView);
        take = Math.Clamp(take, 1, 2000);

        var q = _db.Movements.AsNoTracking().Where(m => m.TenantId == actor.TenantId && m.ProductId == productId);
        if (since is { } s) q = q.Where(m => m.CreatedAtUtc > s);
        var rows = await q.OrderByDescending(m => m.CreatedAtUtc).ThenByDescending(m => m.Id).Take(take).ToListAsync(ct);

        // Product names for the activity feed — one lookup over the page, not a join in the DTO.
        var productIds = rows.Select(r => r.ProductId).Distinct().ToList();
        var names = await _db.Products.AsNoTracking()
            .Where(p => productIds.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Name, ct);

        return rows.Select(m => new MovementDto(m.Id, m.ProductId, names.GetValueOrDefault(m.ProductId), m.LocationId,
            m.QtyDelta, m.Reason.ToString(), m.SourceTxId, m.AdjustmentReason, m.CountSessionId,
            m.CreatedAtUtc, m.CreatedByEmployeeId)).ToList();
    }
}
