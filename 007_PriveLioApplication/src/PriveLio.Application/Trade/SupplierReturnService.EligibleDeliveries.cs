/*
 * Finds the posted purchase receipts from one supplier that contain a product, optionally limited
 * to one receipt, and sums that product's lines on each. The receipt filter is built as a query
 * and joined to the product's receipt lines, so one ToListAsync loads every matching line.
 */
using PriveLio.Application;
using PriveLio.Domain.Purchasing;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Trade;

public sealed partial class SupplierReturnService
{
    /// <summary>Sumber: nota pembelian yang diposting dari supplier ini dan memuat produk tersebut (bisa dibatasi ke satu nota),
    /// tanggal posting terbaru dulu.</summary>
    private async Task<IReadOnlyList<Delivery>> ListEligibleDeliveriesAsync(Actor actor, Guid supplierId, Guid productId, Guid? receiptId, int take, CancellationToken ct)
    {
        var q = _db.PurchaseReceipts.AsNoTracking()
            .Where(p => p.TenantId == actor.TenantId && p.SupplierId == supplierId
                && p.Status == DocumentStatus.Posted);
        if (receiptId is { } only) q = q.Where(p => p.Id == only);
        var rows = await _db.PurchaseReceiptLines.AsNoTracking().Where(l => l.ProductId == productId)
            .Join(q,
                l => l.ReceiptId, p => p.Id,
                (l, p) => new { l.Id, l.LineNo, l.ReceiptId, p.Number, p.BusinessDate, p.PostedAtUtc, p.SupplierInvoiceNo, l.Net, l.Qty, l.Factor, l.BaseQty })
            .ToListAsync(ct);
        // Grouping, ordering and Take run in memory after every matching line is loaded. Example:
        // a line of 3 boxes with factor 12 and a line of 6 singles with factor 1 give 42 for the
        // Qty*Factor sum. Deliveries come newest posting first, with ties broken by receipt id.
        return [.. rows.GroupBy(x => x.ReceiptId).Select(g => new Delivery(g.Key, g.First().Number, g.First().BusinessDate,
            g.First().PostedAtUtc, g.First().SupplierInvoiceNo, g.Sum(x => x.Net), g.Sum(x => x.Qty * x.Factor), g.Sum(x => x.BaseQty),
            [.. g.OrderBy(x => x.LineNo).Select(x => x.Id)]))
            .OrderByDescending(d => d.PostedAtUtc).ThenByDescending(d => d.ReceiptId).Take(take)];
    }
}
