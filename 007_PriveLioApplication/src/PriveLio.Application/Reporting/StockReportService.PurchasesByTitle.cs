using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Pricing;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

/// <summary>Reports over live data: current stock, purchases by title and
/// sales by cashier.</summary>
public sealed partial class StockReportService
{
    /// <summary>
    /// What each title has been purchased at over a period: the net value of
    /// its lines on posted receipts, with the number of receipts and the
    /// grand total.
    /// </summary>
    /// <remarks>
    /// The receipt lines are materialised first, then grouped per product in
    /// C#, and the product/brand names are looked up once each as a
    /// dictionary.
    /// </remarks>
    public async Task<PurchasesByTitleDto> PurchasesByTitleAsync(
        Actor actor, DateOnly from, DateOnly to, CancellationToken ct = default)
    {
        actor.RequireAny("reports.view", "purchase.post");
        Period(from, to);

        // Lines of posted receipts whose business date falls in the period.
        var purchaseLines = await _db.PurchaseReceiptLines.AsNoTracking()
            .Join(_db.PurchaseReceipts.AsNoTracking().Where(r =>
                    r.TenantId == actor.TenantId && r.Status == DocumentStatus.Posted
                    && r.BusinessDate >= from && r.BusinessDate <= to),
                l => l.ReceiptId, r => r.Id,
                (l, r) => new
                {
                    l.ProductId, l.ReceiptId, l.Qty, l.FreeQty, l.Factor, l.Net,
                    r.SupplierName, r.PostedAtUtc
                })
            .ToListAsync(ct);

        var productIds = purchaseLines.Select(l => l.ProductId).Distinct().ToList();
        var products = await ProductNamesAsync(actor.TenantId, productIds, ct);
        var brands = await BrandsAsync(actor.TenantId, ct);

        var rows = purchaseLines
            .GroupBy(l => l.ProductId)
            .Select(g => new TitlePurchasesRowDto(
                g.Key,
                products.GetValueOrDefault(g.Key)?.Sku ?? "",
                products.GetValueOrDefault(g.Key)?.Title ?? "",
                products.GetValueOrDefault(g.Key)?.Edition ?? "",
                (products.GetValueOrDefault(g.Key)?.BrandId is { } bid
                    ? brands.GetValueOrDefault(bid) : null) ?? "",
                products.GetValueOrDefault(g.Key)?.Base ?? "",
                g.Select(l => l.ReceiptId).Distinct().Count(),
                g.Sum(l => l.Qty * l.Factor),
                g.Sum(l => l.FreeQty * l.Factor),
                g.Sum(l => l.Net),
                g.Sum(l => l.Qty * l.Factor) is > 0 and var paid ? g.Sum(l => l.Net) / paid : null,
                g.OrderByDescending(l => l.PostedAtUtc).First().SupplierName ?? ""))
            .OrderByDescending(r => r.Net).ThenBy(r => r.Title).ThenBy(r => r.Sku)
            .ToList();

        return new(from, to, rows,
            purchaseLines.Select(l => l.ReceiptId).Distinct().Count(),
            rows.Sum(r => r.Net));
    }
}
