using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

/// <summary>
/// The customer who wanted something and left without buying it. The stock-out gap
/// before it becomes a supplier phone call.
/// </summary>
public sealed class MissedSaleService
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly IClock clock;

    public MissedSaleService(IStoreDb db, UnitOfWork uow, IClock clock)
    {
        this.db = db;
        this.uow = uow;
        this.clock = clock;
    }

    /// <summary>Records a customer who asked for something and left without it. The business day is
    /// captured now, because the report slices by it.</summary>
    public async Task<MissedSaleDto> RecordAsync(Actor actor, RecordMissedSaleRequest r, CancellationToken ct)
    {
        actor.Require("sale.post");

        var errors = new Dictionary<string, object>();
        var reason = r.Reason?.Trim().ToLowerInvariant() ?? string.Empty;
        if (!MissedSaleReasons.All.Contains(reason))
        {
            errors["reason"] = "Choose out of stock, not kept, or price.";
        }

        // A product is named when one was scanned or picked; free text covers what has no product
        // yet. One of the two is required.
        if (r.ProductId is null && string.IsNullOrWhiteSpace(r.Text))
        {
            errors["text"] = "Say what the customer asked for, or choose the item.";
        }

        if ((r.Text?.Trim().Length ?? 0) > 120)
        {
            errors["text"] = "Keep it to 120 characters.";
        }

        if (r.Qty is { } qty && (qty <= 0 || Math.Round(qty, 3) != qty))
        {
            errors["qty"] = "A quantity above 0, with at most 3 decimals.";
        }

        if (errors.Count > 0)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);
        }

        Product? product = null;
        if (r.ProductId is { } pid)
        {
            product = await db.Products.AsNoTracking()
                .SingleOrDefaultAsync(p => p.Id == pid && p.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Product", pid);
        }

        var entry = new MissedSale
        {
            Id = Ids.New(),
            TenantId = actor.TenantId,
            BranchId = actor.BranchId,
            ProductId = product?.Id,
            Text = product?.DisplayName ?? r.Text!.Trim(),
            Qty = r.Qty,
            Reason = reason,
            CounterId = r.CounterId,
            StaffId = actor.StaffId,
            BusinessDate = clock.BusinessDate(clock.UtcNow),
            CreatedAtUtc = clock.UtcNow,
        };

        await uow.WriteAsync(() =>
        {
            db.MissedSales.Add(entry);
            return Task.FromResult(true);
        }, ct);

        return new MissedSaleDto(entry.Id, entry.ProductId, entry.Text, entry.Qty, entry.Reason,
            entry.BusinessDate, actor.StaffName);
    }

    /// <summary>What the store would have sold, ranked by how often it was asked for.</summary>
    public async Task<MissedSalesDto> ReportAsync(Actor actor, DateOnly? from, DateOnly? to, CancellationToken ct)
    {
        actor.RequireAny("reports.view", "purchase.post");

        var end = to ?? clock.BusinessDate(clock.UtcNow);
        var start = from ?? end.AddDays(-29);
        if (start > end)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object>
            {
                ["to"] = "The end is before the start.",
            });
        }

        var sales = await db.MissedSales.AsNoTracking()
            .Where(m => m.TenantId == actor.TenantId && m.BusinessDate >= start && m.BusinessDate <= end)
            .ToListAsync(ct);

        // The catalogued ones are named at their current name; free text says it as it was said.
        var ids = sales.Where(e => e.ProductId != null).Select(e => e.ProductId!.Value).Distinct().ToList();
        var skus = await db.Products.AsNoTracking().Where(p => ids.Contains(p.Id))
            .ToDictionaryAsync(p => p.Id, p => p.Sku, ct);

        var rows = sales
            .GroupBy(e => e.ProductId != null ? e.ProductId.Value.ToString() : "text:" + e.Text.Trim().ToLowerInvariant())
            .Select(g =>
            {
                var first = g.OrderByDescending(e => e.CreatedAtUtc).First();
                return new MissedSaleRowDto(
                    first.ProductId,
                    first.ProductId is { } id ? skus.GetValueOrDefault(id) : null,
                    first.Text,
                    g.Count(),
                    g.Sum(e => e.Qty ?? 0),
                    g.Count(e => e.Reason == "out_of_stock"),
                    g.Count(e => e.Reason == "not_stocked"),
                    g.Count(e => e.Reason == "price"),
                    g.Max(e => e.BusinessDate));
            })
            .OrderByDescending(r => r.Times)
            .ThenBy(r => r.Text, StringComparer.OrdinalIgnoreCase)
            .ToList();

        return new MissedSalesDto(start, end, rows, sales.Count);
    }
}
