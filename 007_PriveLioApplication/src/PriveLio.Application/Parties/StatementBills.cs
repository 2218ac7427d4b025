/*
 * Turns open-item charges into statement bill DTOs: it keeps outstanding or in-range charges,
 * batch-loads their sale and purchase-receipt totals and, if asked, their lines, then merges both
 * by source id onto each charge's bill, in date order.
 */
namespace PriveLio.Application.Parties;

using PriveLio.Contracts.V1;

using Microsoft.EntityFrameworkCore;

internal static class StatementBills
{
  public static async Task<IReadOnlyList<StatementBillDto>> BuildAsync(
    IStoreDb db,
    IEnumerable<OpenItems.Charge> charges,
    DateOnly today,

    DateOnly? from,
    DateOnly? to,
    bool items,
    CancellationToken ct)
  {
    // A charge with an unpaid balance is kept whatever its date; a settled one only if its date is
    // in range, where a missing bound is open.
    List<OpenItems.Charge> raw = [.. charges.Where(c => c.Due > 0 || ((from is not { } f3 || c.Date >= f3) && (to is not { } t || c.Date <= t)))];
    List<Guid> saleIds = [.. raw.Where(c => c.SourceType == "sale").Select(c => c.SourceId)];
    List<Guid> purchaseIds = [.. raw.Where(c => c.SourceType == "purchase").Select(c => c.SourceId)];

    // One map keyed by source id serves both document kinds.
    Dictionary<Guid, decimal> totals = [];
    foreach (var r in await db.Sales.AsNoTracking().Where(s => saleIds.Contains(s.Id)).Select(s => new { s.Id, s.Total }).ToListAsync(ct))
      totals[r.Id] = r.Total;
    foreach (var r in await db.PurchaseReceipts.AsNoTracking().Where(p => purchaseIds.Contains(p.Id)).Select(p => new { p.Id, p.Total }).ToListAsync(ct))
      totals[r.Id] = r.Total;

    Dictionary<Guid, List<StatementBillItemDto>> lines = [];
    if (items)
    {
      foreach (var g in (await db.SaleLines.AsNoTracking().Where(l => saleIds.Contains(l.SaleId)).Select(l => new { l.SaleId, l.LineNo, l.Description, l.Qty, l.UnitCode, l.UnitPrice, l.Total }).ToListAsync(ct)).GroupBy(l => l.SaleId))
        lines[g.Key] = [.. g.OrderBy(l => l.LineNo).Select(l => new StatementBillItemDto(l.Description, l.Qty, l.UnitCode, l.UnitPrice, l.Total))];
      // Unit cost and net fill the same price and total slots as sale lines.
      foreach (var g in (await db.PurchaseReceiptLines.AsNoTracking().Where(l => purchaseIds.Contains(l.ReceiptId)).Select(l => new { l.ReceiptId, l.LineNo, l.Description, l.Qty, l.UnitCode, l.UnitCost, l.Net }).ToListAsync(ct)).GroupBy(l => l.ReceiptId))
        lines[g.Key] = [.. g.OrderBy(l => l.LineNo).Select(l => new StatementBillItemDto(l.Description, l.Qty, l.UnitCode, l.UnitCost, l.Net))];
    }

    // DocumentTotal is null when no document matched; Items is null if lines weren't requested,
    // else empty when none exist.
    return [.. raw.OrderBy(c => c.Date).ThenBy(c => c.PostedAtUtc).Select(c => c.ToBill(today) with
    {
      DocumentTotal = totals.TryGetValue(c.SourceId, out decimal tot) ? tot : null,
      Items = items ? lines.GetValueOrDefault(c.SourceId) ?? [] : null,
    })];
  }
}
