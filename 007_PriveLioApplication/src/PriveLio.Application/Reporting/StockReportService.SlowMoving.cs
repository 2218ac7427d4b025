using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Application.Reporting;

/// <summary>Dead-stock (slow-moving) report: in‑hand products with no sale inside the window.
/// "Last sold" is computed across the shop's whole life (no date bound) — that is the point of dead stock — while
/// VALUE and what gets reported are the CURRENT in-hand quantities.</summary>
public sealed partial class StockReportService
{
    public async Task<SlowMovingDto> SlowMovingAsync(Actor actor, int? days, CancellationToken ct)
    {
        actor.Require("stock.view");
        actor.Require("cost.view");
        var n = days ?? 90;
        if (n is < 1 or > 3650)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["days"] = "Choose from 1 to 3,650 days." });
        var today = _clock.BusinessDate(_clock.UtcNow);

        var stock = await _db.StockBalances.AsNoTracking()
            .Where(b => b.TenantId == actor.TenantId && b.QtyBase != 0)
            .Select(b => new { b.ProductId, b.QtyBase, b.Value })
            .ToListAsync(ct);
        var onHand = stock.GroupBy(b => b.ProductId)
            .Select(g => (Pid: g.Key, Qty: g.Sum(b => b.QtyBase), Val: g.Sum(b => b.Value)))
            .Where(x => x.Qty > 0).ToList();                        // stock at or below zero isn't in hand — not dead stock
        var ids = onHand.Select(s => s.Pid).ToList();

        // Last sold date per product across the shop's whole life (no date bound): each product's most recent
        // sale appearance.
        var saleDates = await _db.SaleLines.AsNoTracking()
            .Where(l => ids.Contains(l.ProductId))
            .Join(_db.Sales.AsNoTracking().Where(s => s.Status == DocumentStatus.Posted && s.TenantId == actor.TenantId),
                l => l.SaleId, s => s.Id, (l, s) => new { l.ProductId, s.BusinessDate })
            .ToListAsync(ct);
        var lastSold = saleDates.GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => g.Max(x => x.BusinessDate));

        // First (and latest) inbound date per product, from every movement that added stock.
        var inboundDates = await _db.InventoryMovements.AsNoTracking()
            .Where(m => m.TenantId == actor.TenantId && ids.Contains(m.ProductId) && m.QtyBase > 0)
            .Select(m => new { m.ProductId, m.BusinessDate })
            .ToListAsync(ct);
        var firstIn = inboundDates.GroupBy(x => x.ProductId)
            .ToDictionary(g => g.Key, g => (Min: g.Min(x => x.BusinessDate), Max: g.Max(x => x.BusinessDate)));

        var products = await ProductNamesAsync(actor.TenantId, ids, ct);
        var brands = await BrandsAsync(actor.TenantId, ct);

        var rows = onHand.Select(s =>
        {
            lastSold.TryGetValue(s.Pid, out var ls);
            firstIn.TryGetValue(s.Pid, out var fi);
            products.TryGetValue(s.Pid, out var p);
            return new SlowMovingRowDto(s.Pid, p?.Sku ?? "", p?.Title ?? "—", p?.Edition ?? "",
                (p?.BrandId is { } b && brands.TryGetValue(b, out var bn) ? bn : null) ?? "", p?.Base ?? "",
                s.Qty, s.Val, ls == default ? null : ls,
                ls == default ? null : today.DayNumber - ls.DayNumber,
                fi.Max == default ? null : fi.Max);
        }).Where(r => r.LastSoldOn == null || r.DaysIdle >= n)
          .OrderByDescending(r => r.Value).ThenBy(r => r.Title).ThenBy(r => r.Sku)
          .ToList();

        return new SlowMovingDto(today, n, rows, rows.Sum(r => r.Value), rows.Count(r => r.LastSoldOn is null));
    }
}
