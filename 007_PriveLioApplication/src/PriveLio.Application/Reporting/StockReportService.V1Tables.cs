/*
 * Builds stock, purchase, cashier and price-change reports from the V1_* tables of IStoreDb. Each
 * public report first checks a permission on the actor, and the date-range reports also call
 * Period(from, to). The report then reads untracked rows scoped to the tenant, and usually to the
 * actor's branch. Grouping, filtering and totals are done in memory. Item names come from
 * ProductNamesAsync or an item dictionary; a missing item shows an empty SKU, the title "—" and
 * the base "each". Money values are multiplied and summed with checked arithmetic, so an overflow
 * throws instead of wrapping.
 */
using PriveLio.Application.Identity;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Pricing;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

// Moved out of brarenex/.../StockReportService.cs (the piece that holds the constructor): these reports read
// another schema (V1_Items, V1_ItemStock, V1_StockBatches, V1_StockLedgerEntries, V1_BillDocuments, V1_GoodsReceipts,
// V1_Suppliers, V1_CashierCounters); the other StockReportService pieces hold the same reports over IStoreDb.
public sealed partial class StockReportService
{
    /// <summary>
    /// Items at or below their reorder level, with cost fields masked for actors who may not see them.
    /// </summary>
    public async Task<LowStockDto> LowStockAsync(Actor actor, CancellationToken ct)
        => CostMask.Apply(actor, await LowStockCoreAsync(actor, ct));

    /// <summary>
    /// Builds the unmasked list for the actor's branch: it reads reorder levels first, then stock
    /// for only those items, then their names. LowStockAsync applies the cost mask afterwards.
    /// </summary>
    private async Task<LowStockDto> LowStockCoreAsync(Actor actor, CancellationToken ct)
    {
        actor.Require(Perms.StockView);
        var thresholds = await _db.V1_ReorderLevels.AsNoTracking()
            .Where(b => b.TenantId == actor.TenantId && b.BranchId == actor.BranchId && b.ReorderLevel != null)
            .Select(b => new { b.ItemId, Level = b.ReorderLevel!.Value })
            .ToListAsync(ct);
        // With no reorder levels nothing can be low, so it returns an empty list without querying
        // stock or items.
        if (thresholds.Count == 0)
        {
            return new LowStockDto(new List<LowStockRowDto>());
        }

        // Keyed by item id; ToDictionary throws if the branch holds two reorder rows for one item.
        var levels = thresholds.ToDictionary(t => t.ItemId, t => t.Level);
        var itemIds = levels.Keys.ToList();

        // Only the stock of items that have a reorder level — not the whole catalogue.
        var stock = await _db.V1_ItemStock.AsNoTracking()
            .Where(s => s.TenantId == actor.TenantId && s.BranchId == actor.BranchId && itemIds.Contains(s.ReportingItemId))
            .Select(s => new { s.ReportingItemId, s.CostMinor, s.QuantityAvailable })
            .ToListAsync(ct);
        var names = await ProductNamesAsync(actor.TenantId, itemIds, ct);

        var rows = new List<LowStockRowDto>();
        var totalValue = 0L;
        foreach (var s in stock)
        {
            // Stock at or below the level is kept. With a level of 5, an on-hand of 5 is listed
            // and an on-hand of 6 is skipped.
            if (!levels.TryGetValue(s.ReportingItemId, out var reorder) || s.QuantityAvailable > reorder)
            {
                continue;
            }

            // Stock value in minor units is cost times quantity: a cost of 250 with 4 on hand
            // gives 1000. The checked blocks throw OverflowException rather than produce a wrapped
            // total.
            var value = checked(s.CostMinor * s.QuantityAvailable);
            totalValue = checked(totalValue + value);
            // An item with no catalogue row is still listed, with placeholder SKU, title and base.
            var name = names.GetValueOrDefault(s.ReportingItemId);
            rows.Add(new LowStockRowDto(
                s.ReportingItemId, name?.Sku ?? string.Empty,
                name is null ? "—" : ProductTitle.CompoundTitle(name.Title, name.Edition), name?.Base ?? "each",
                s.QuantityAvailable, reorder, s.CostMinor, value));
        }

        // The lowest on-hand comes first, then title breaks ties.
        return new LowStockDto(rows.OrderBy(r => r.OnHand).ThenBy(r => r.Title).ToList(), totalValue);
    }

    /// <summary>
    /// Every quantity-positive, still-sellable batch on hand: dated ones with their days left, undated ones apart.
    /// The near-expiry report filters and sorts this further in memory.
    /// </summary>
    internal static async Task<(List<NearExpiryRowDto> Rows, List<NearExpiryUnknownDto> UnknownRows)> ExpiryBatchesAsync(
        IStoreDb db, Guid tenantId, DateOnly today, CancellationToken ct)
    {
        // Reads positive, sellable batches for the whole tenant, with no branch filter.
        var batches = await db.V1_StockBatches.AsNoTracking()
            .Where(b => b.TenantId == tenantId && b.QuantityAvailable > 0 && b.IsSellable)
            .ToListAsync(ct);
        // Loads every item of the tenant once, so each batch's SKU, title and base come from a
        // dictionary lookup.
        var itemsById = await db.V1_Items.AsNoTracking()
            .Where(p => p.TenantId == tenantId)
            .ToDictionaryAsync(p => p.Id, ct);

        // Days left is the expiry day number minus today's. A batch expiring 10 days from today
        // gives 10, today gives 0, and an expired batch gives a negative number.
        var rows = batches
            .Where(b => b.ExpiryDate is not null)
            .Select(b => new NearExpiryRowDto(
                b.ItemId,
                itemsById.TryGetValue(b.ItemId, out var x) ? x.Sku : string.Empty,
                itemsById.TryGetValue(b.ItemId, out var p) ? ProductTitle.CompoundTitle(p.Title, p.Edition) : "—",
                itemsById.TryGetValue(b.ItemId, out p) ? p.Base : "each",
                b.ExpiryDate!.Value, b.SupplierBatchNo ?? string.Empty, b.QuantityAvailable,
                b.ExpiryDate.Value.DayNumber - today.DayNumber))
            .ToList();
        // Batches without an expiry date go to their own list, which has no expiry or days-left
        // field.
        var unknownRows = batches
            .Where(b => b.ExpiryDate is null)
            .Select(b => new NearExpiryUnknownDto(
                b.ItemId,
                itemsById.TryGetValue(b.ItemId, out var x) ? x.Sku : string.Empty,
                itemsById.TryGetValue(b.ItemId, out var p) ? ProductTitle.CompoundTitle(p.Title, p.Edition) : "—",
                itemsById.TryGetValue(b.ItemId, out p) ? p.Base : "each",
                b.SupplierBatchNo ?? string.Empty, b.QuantityAvailable))
            .ToList();
        return (rows, unknownRows);
    }

    /// <summary>
    /// Number of stock rows at or below their item's reorder level.
    /// </summary>
    internal static async Task<int> BelowReorderLevelAsync(IStoreDb db, Guid tenantId, CancellationToken ct)
    {
        // Counts across every branch of the tenant, because a reorder level belongs to an item in
        // one branch.
        var thresholds = await db.V1_ReorderLevels.AsNoTracking()
            .Where(b => b.TenantId == tenantId && b.ReorderLevel != null)
            .Select(b => new { b.ItemId, b.BranchId, Level = b.ReorderLevel!.Value })
            .ToListAsync(ct);
        if (thresholds.Count == 0)
        {
            return 0;
        }

        // Keyed by (item, branch), so each stock row is compared only with the level set for its
        // own branch.
        var levels = thresholds.ToDictionary(t => (t.ItemId, t.BranchId), t => t.Level);
        var itemIds = thresholds.Select(t => t.ItemId).Distinct().ToList();
        var available = await db.V1_ItemStock.AsNoTracking()
            .Where(s => s.TenantId == tenantId && itemIds.Contains(s.ReportingItemId))
            .ToListAsync(ct);
        // Each stock row counts at most once. Rows whose item and branch pair has no level are not
        // counted.
        return available.Count(s => levels.TryGetValue((s.ReportingItemId, s.BranchId), out var reorder) && s.QuantityAvailable <= reorder);
    }

    /// <summary>Items with batches on hand but no sale in the last <paramref name="days"/> days (default 90).</summary>
    /// <remarks>The dead-stock threshold, in BUSINESS dates — the same basis as <see cref="StockInOutAsync"/>/<see cref="PurchasesByTitleAsync"/>/<see cref="SalesByCashierAsync"/>.</remarks>
    public async Task<SlowMovingDto> SlowMovingAsync(Actor actor, int? days, CancellationToken ct)
    {
        actor.Require(Perms.StockView);
        // A null days value means 90. Anything outside 1 to 3650 is rejected with a validation
        // error on the days field.
        var n = days ?? 90;
        if (n is < 1 or > 3650)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object?> { ["days"] = "1 to 3650 days." });
        }

        // The cutoff is n days before today's business date. With n = 90, a last sale exactly 90
        // days ago is not older than the cutoff, so the item is not stale.
        var asOf = _clock.BusinessDate(_clock.UtcNow);
        var cutoffDate = asOf.AddDays(-n);
        // The on-hand item set comes from saleable, non-archived batches anywhere in the tenant.
        var saleable = InventoryReportFilters.SaleableBatches(_db.V1_StockBatches.AsNoTracking().Where(b => b.TenantId == actor.TenantId), showArchived: false);
        var onHandItemIds = await saleable
            .Select(b => b.ReportingItemId)
            .Distinct()
            .ToListAsync(ct);
        // With nothing on hand there is nothing to report, and the later queries are skipped.
        if (onHandItemIds.Count == 0)
        {
            return new SlowMovingDto(cutoffDate, asOf, n, new List<SlowMovingRowDto>());
        }

        // Most recent sale business date per on-hand item, counting only removals backed by a booked Sale document.
        var lastSoldByItem = await (from l in _db.V1_StockLedgerEntries.AsNoTracking()
                                    where l.TenantId == actor.TenantId && l.BranchId == actor.BranchId
                                       && l.EntryType == LedgerEntryType.SaleRemove
                                       && onHandItemIds.Contains(l.ReportingItemId)
                                       && _db.V1_BillDocuments.AsNoTracking().Any(d =>
                                               d.TenantId == l.TenantId && d.BranchId == l.BranchId
                                            && d.DocumentType == DocumentType.Sale
                                            && d.SourceNo == l.ReferenceNo
                                            && d.BusinessDate == l.BusinessDate)
                                    group l by l.ReportingItemId into g
                                    select new { ItemId = g.Key, Last = g.Max(l => (DateOnly?)l.BusinessDate) })
            .ToListAsync(ct);
        // Dormant items are on hand and have no qualifying sale in this branch at all. They are
        // listed whatever the cutoff.
        var dormant = onHandItemIds.Except(lastSoldByItem.Where(l => l.Last is not null).Select(l => l.ItemId)).ToList();
        // Stale items have a last sale strictly before the cutoff date.
        var stale = lastSoldByItem.Where(l => l.Last is not null && l.Last.Value < cutoffDate)
            .ToDictionary(l => l.ItemId, l => l.Last!.Value);
        var candidateIds = stale.Keys.Concat(dormant).Distinct().ToList();
        if (candidateIds.Count == 0)
        {
            return new SlowMovingDto(cutoffDate, asOf, n, new List<SlowMovingRowDto>());
        }

        // Stock value and quantity come from the actor's branch only, so a candidate with no stock
        // row there produces no row.
        var stock = await _db.V1_ItemStock.AsNoTracking()
            .Where(s => s.TenantId == actor.TenantId && s.BranchId == actor.BranchId && candidateIds.Contains(s.ReportingItemId))
            .Select(s => new { s.ReportingItemId, s.CostMinor, s.QuantityAvailable })
            .ToListAsync(ct);
        var itemsById = await _db.V1_Items.AsNoTracking()
            .Where(p => p.TenantId == actor.TenantId)
            .ToDictionaryAsync(p => p.Id, ct);

        var rows = new List<SlowMovingRowDto>();
        var totalValue = 0L;
        foreach (var s in stock)
        {
            // For a dormant item, TryGetValue leaves last at default(DateOnly); the row builder
            // below uses that to leave the sale date empty.
            if (!stale.TryGetValue(s.ReportingItemId, out var last) && !dormant.Contains(s.ReportingItemId))
            {
                continue;
            }

            var value = checked(s.CostMinor * s.QuantityAvailable);
            totalValue = checked(totalValue + value);
            var p = itemsById.TryGetValue(s.ReportingItemId, out var x) ? x : null;
            // Days since the last sale is the day-number difference: with asOf on day 1000 and a
            // last sale on day 880, it gives 120. A dormant item gets null for both the date and
            // the days.
            rows.Add(new SlowMovingRowDto(
                s.ReportingItemId, p?.Sku ?? string.Empty,
                p is null ? "—" : ProductTitle.CompoundTitle(p.Title, p.Edition), p?.Base ?? "each",
                s.QuantityAvailable, s.CostMinor, value,
                last == default ? (DateOnly?)null : last,
                last == default ? (int?)null : checked(asOf.DayNumber - last.DayNumber)));
        }

        // The highest stock value comes first, so the most capital tied up in unsold stock leads
        // the list.
        return new SlowMovingDto(cutoffDate, asOf, n, rows.OrderByDescending(r => r.Value).ThenBy(r => r.Title).ToList(), totalValue);
    }

    // ---------------------------------------------------------------------
    // Date-range reports
    // ---------------------------------------------------------------------

    /// <summary>Stock in (goods receipts by supplier + purchase returns by supplier) and stock out (removals by source reference) by quantity for a period.</summary>
    public async Task<StockInOutDto> StockInOutAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Only the five ledger entry types used below are read, for the branch and the inclusive
        // date range.
        actor.Require(Perms.StockView);
        Period(from, to);
        var entries = await _db.V1_StockLedgerEntries.AsNoTracking()
            .Where(l => l.TenantId == actor.TenantId && l.BranchId == actor.BranchId
                     && l.BusinessDate >= from && l.BusinessDate <= to
                     && (l.EntryType == LedgerEntryType.GrnAdd
                         || l.EntryType == LedgerEntryType.PurchaseReturnRemove
                         || l.EntryType == LedgerEntryType.SaleRemove
                         || l.EntryType == LedgerEntryType.AdjustmentAdd
                         || l.EntryType == LedgerEntryType.AdjustmentRemove))
            .Select(l => new { l.EntryType, l.QuantityDeltaBase, l.SupplierId, l.ReferenceNo })
            .ToListAsync(ct);

        // GRN add + purchase-return remove both carry the source supplier, so stock-in and stock-out split by supplier.
        var supplierIds = entries.Where(e => e.EntryType is LedgerEntryType.GrnAdd or LedgerEntryType.PurchaseReturnRemove)
            .Select(e => e.SupplierId).Distinct().ToList();
        // The supplier query runs only when some GRN or return entry exists; otherwise an empty
        // map is used.
        var supplierNames = supplierIds.Count == 0
            ? new Dictionary<Guid, string>()
            : await _db.V1_Suppliers.AsNoTracking()
                .Where(s => s.TenantId == actor.TenantId && supplierIds.Contains(s.Id))
                .ToDictionaryAsync(s => s.Id, s => s.Name, ct);
        // Net quantity per entry type; only the AdjustmentAdd total is used in the result, and it
        // is 0 when there is none.
        var byType = entries.GroupBy(e => e.EntryType).ToDictionary(g => g.Key, g => g.Sum(e => e.QuantityDeltaBase));

        // Receipts are grouped by supplier name, not id. A missing or unresolved supplier falls
        // into "Unknown supplier", and two suppliers with the same name share a row.
        var stockIn = entries.Where(e => e.EntryType == LedgerEntryType.GrnAdd)
            .GroupBy(e => e.SupplierId is { } sid && supplierNames.TryGetValue(sid, out var n) ? n : "Unknown supplier")
            .Select(g => new StockInOutRow(g.Key, g.Sum(e => e.QuantityDeltaBase)))
            .OrderByDescending(r => r.QuantityBase)
            .ToList();

        // Return quantities are summed with their stored sign; unlike stock-out, they are not
        // negated.
        var purchaseReturns = entries.Where(e => e.EntryType == LedgerEntryType.PurchaseReturnRemove)
            .GroupBy(e => e.SupplierId is { } sid && supplierNames.TryGetValue(sid, out var n) ? n : "Unknown supplier")
            .Select(g => new StockInOutRow(g.Key, g.Sum(e => e.QuantityDeltaBase)))
            .OrderByDescending(r => r.QuantityBase)
            .ToList();

        // Sale and adjustment removals, grouped by the source document of their reference.
        var stockOut = entries.Where(e => e.EntryType is LedgerEntryType.SaleRemove or LedgerEntryType.AdjustmentRemove)
            .GroupBy(e => SourceRefNo(e.ReferenceNo))
            .Select(g => new StockInOutRow(g.Key, g.Sum(e => -e.QuantityDeltaBase)))
            .OrderByDescending(r => r.QuantityBase)
            .ToList();

        // The date range, the three grouped lists and the net adjustment-add quantity together
        // make up the result.
        return new StockInOutDto(from, to, stockIn, purchaseReturns, stockOut, byType.GetValueOrDefault(LedgerEntryType.AdjustmentAdd));
    }

    /// <summary>GRN purchases grouped by supplier + product title (and cost) for a period.</summary>
    public async Task<PurchasesByTitleDto> PurchasesByTitleAsync(Actor actor, DateOnly from, DateOnly to, CancellationToken ct)
    {
        actor.Require(Perms.StockView);
        Period(from, to);
        // The join takes the tenant from the receipt line, and the branch and business date from
        // the receipt header.
        var lines = await (
            from rl in _db.V1_GoodsReceiptLines.AsNoTracking()
            join r in _db.V1_GoodsReceipts.AsNoTracking() on rl.ReceiptId equals r.Id
            where rl.TenantId == actor.TenantId && r.BranchId == actor.BranchId && r.BusinessDate >= @from && r.BusinessDate <= to
            select new { r.SupplierId, r.BusinessDate, rl.ProductId, rl.OrderedBaseQuantity, rl.UnitCostMinor, rl.TaxAmountMinor, rl.LineTotalMinor, r.Status })
            .ToListAsync(ct);
        // Every supplier of the tenant is loaded, not just those on the receipts found.
        var supplierNames = (await _db.V1_Suppliers.AsNoTracking()
            .Where(s => s.TenantId == actor.TenantId)
            .Select(s => new { s.Id, s.Name })
            .ToListAsync(ct)).ToDictionary(s => s.Id, s => s.Name);
        var productNames = await ProductNamesAsync(actor.TenantId, lines.Select(l => l.ProductId).Distinct().ToList(), ct);

        // The unit cost is part of the group key, so one title bought from one supplier at two
        // costs gives two rows. Each row carries the line count and summed quantity, tax and
        // total.
        var rows = lines
            .GroupBy(l => new { l.SupplierId, l.ProductId, l.UnitCostMinor })
            .Select(g =>
            {
                // An unknown supplier id leaves supName null, and the row is then labelled
                // "Unknown supplier".
                _ = supplierNames.TryGetValue(g.Key.SupplierId, out var supName);
                var name = productNames.GetValueOrDefault(g.Key.ProductId);
                return new PurchaseTitleRow(
                    supName ?? "Unknown supplier", name?.Sku ?? string.Empty,
                    name is null ? "—" : ProductTitle.CompoundTitle(name.Title, name.Edition),
                    g.Count(), g.Sum(l => l.OrderedBaseQuantity), g.Key.UnitCostMinor, g.Sum(l => l.TaxAmountMinor), g.Sum(l => l.LineTotalMinor));
            })
            .OrderBy(r => r.Supplier).ThenByDescending(r => r.Total)
            .ToList();
        // The grand total is the sum of the row totals, so it matches the rows shown.
        return new PurchasesByTitleDto(from, to, rows, rows.Sum(r => r.Total));
    }

    /// <summary>Bills booked per cashier (BillingCounter) for a period. <paramref name="by"/> = receipt|tax_invoice|credit_note|debit_note (net of their voids).</summary>
    public async Task<SalesByCashierDto> SalesByCashierAsync(Actor actor, DateOnly from, DateOnly to, string by, CancellationToken ct)
    {
        actor.Require(Perms.StockView);
        Period(from, to);
        // Any by value outside the four allowed strings falls back to "receipt".
        var allowed = new[] { "receipt", "tax_invoice", "credit_note", "debit_note" };
        by = allowed.Contains(by) ? by : "receipt";
        // The three numbering constants pick their document types; every other value, receipt
        // included, reports Sale documents.
        var docType = by switch
        {
            DocumentNumbering.TaxInvoice => DocumentType.TaxInvoice,
            DocumentNumbering.CreditNote => DocumentType.CreditNote,
            DocumentNumbering.DebitNote => DocumentType.DebitNote,
            _ => DocumentType.Sale,
        };
        // Each reported type is paired with the type that reverses it: Sale with SaleReversal,
        // CreditNote with CreditReversal, and the other two with Void.
        var voidType = docType == DocumentType.Sale ? DocumentType.SaleReversal : docType == DocumentType.CreditNote ? DocumentType.CreditReversal : DocumentType.Void;

        var docs = await _db.V1_BillDocuments.AsNoTracking()
            .Where(d => d.TenantId == actor.TenantId && d.BranchId == actor.BranchId && d.BusinessDate >= from && d.BusinessDate <= to
                     && (d.DocumentType == docType || d.DocumentType == voidType))
            .Select(d => new { d.DocumentType, d.SourceNo, d.GrandTotalMinor })
            .ToListAsync(ct);

        // Void rows are tagged by the bill they reverse (their SourceNo) — join on it.
        var saleNos = docs.Where(d => d.DocumentType == docType).Select(d => d.SourceNo).Distinct().ToList();
        // Maps each in-range bill's SourceNo to its billing counter. A reversal whose bill is
        // outside the range finds no entry and is put on counter 0. ToDictionaryAsync throws if
        // two bills of the type share a SourceNo.
        var counterBySourceNo = saleNos.Count == 0 ? [] : await _db.V1_BillDocuments.AsNoTracking()
            .Where(d => d.TenantId == actor.TenantId && d.BranchId == actor.BranchId && d.DocumentType == docType && saleNos.Contains(d.SourceNo))
            .Select(d => new { d.SourceNo, d.BillingCounter })
            .ToDictionaryAsync(x => x.SourceNo, x => x.BillingCounter, ct);

        var counters = await _db.V1_CashierCounters.AsNoTracking()
            .Where(c => c.TenantId == actor.TenantId)
            .Select(c => new { c.BillingCounter, c.DisplayName })
            .ToListAsync(ct);
        // ToDictionary throws if two cashier counters share a number.
        var nameByNumber = counters.ToDictionary(c => c.BillingCounter, c => c.DisplayName);

        var rows = new List<SalesByCashierRow>();
        // Bills and their reversals are grouped under the counter of the bill with the same
        // SourceNo, or 0 when there is no such bill.
        foreach (var g in docs.GroupBy(d => d.DocumentType == voidType
            ? (counterBySourceNo.TryGetValue(d.SourceNo, out var cid) ? cid : 0)
            : counterBySourceNo.GetValueOrDefault(d.SourceNo, 0)))
        {
            var sales = g.Where(d => d.DocumentType == docType).ToList();
            var voided = g.Count(d => d.DocumentType == voidType);
            var total = sales.Sum(d => d.GrandTotalMinor);
            // Integer division truncates the average: a total of 1000 over 3 bills gives 333. A
            // group with only reversals averages 0.
            var avg = sales.Count > 0 ? total / sales.Count : 0L;
            nameByNumber.TryGetValue(g.Key, out var name);
            // A counter with no name, or a blank name, is shown as "Cashier".
            rows.Add(new SalesByCashierRow(g.Key, string.IsNullOrWhiteSpace(name) ? "Cashier" : name!, sales.Count, voided, total, avg));
        }

        // The highest-selling cashier comes first; ties are ordered by name.
        var ordered = rows.OrderByDescending(r => r.TotalMinor).ThenBy(r => r.Cashier).ToList();
        return new SalesByCashierDto(from, to, by, ordered, ordered.Sum(r => r.TotalMinor));
    }

    /// <summary>Quantity sold per reporting product over a business-date window, from the sale-removal ledger rows
    /// whose source reference is a bill.</summary>
    private async Task<Dictionary<Guid, decimal>> SoldAsync(Guid tenantId, DateOnly from, DateOnly to, CancellationToken ct)
    {
        // Reads sale removals across the whole tenant, with no branch filter.
        var rows = await _db.V1_StockLedgerEntries.AsNoTracking()
            .Where(l => l.TenantId == tenantId && l.EntryType == LedgerEntryType.SaleRemove
                     && l.BusinessDate >= from && l.BusinessDate <= to)
            .Select(l => new { l.ReportingItemId, l.QuantityDeltaBase, l.ReferenceNo })
            .ToListAsync(ct);
        var sold = new Dictionary<Guid, decimal>();
        foreach (var r in rows)
        {
            // Only removals whose source reference starts with the bill prefix count as sold.
            if (!SourceRefNo(r.ReferenceNo).StartsWith(DocumentNumbering.Bill, StringComparison.Ordinal))
            {
                continue;
            }

            // Sale removals hold negative deltas, so subtracting them adds up a positive quantity:
            // deltas of -2 and -3 give 5 sold.
            sold[r.ReportingItemId] = sold.TryGetValue(r.ReportingItemId, out var q) ? q - r.QuantityDeltaBase : -r.QuantityDeltaBase;
        }

        return sold;
    }

    /// <summary>The reference's source part (everything before the first ':').</summary>
    private static string SourceRefNo(string? referenceNo) => referenceNo is null ? string.Empty : referenceNo.Split(':')[0];

    /// <summary>Title/SKU/base for the given product ids (empty map when none).</summary>
    private async Task<Dictionary<Guid, ProductName>> ProductNamesAsync(Guid tenantId, IReadOnlyCollection<Guid> ids, CancellationToken ct)
    {
        // Empty ids return an empty map without a database round trip.
        if (ids.Count == 0)
        {
            return new();
        }

        var rows = await _db.V1_Items.AsNoTracking()
            .Where(p => p.TenantId == tenantId && ids.Contains(p.Id))
            .ToListAsync(ct);
        // Keyed by item id. Ids with no item row are simply absent, which is why callers use
        // GetValueOrDefault.
        return rows.ToDictionary(p => p.Id, p => new ProductName(p.Id, p.Sku, p.Title, p.Edition, p.BrandId, p.Base));
    }

    /// <summary>Standard sell-price changes applied per product in a period, from the price timeline. Latest change first.</summary>
    public async Task<PriceChangesDto> PriceChangesAsync(Actor actor, DateOnly from, DateOnly to, int take, CancellationToken ct)
    {
        actor.Require(Perms.ProductsView);
        Period(from, to);
        // The inclusive date range becomes the half-open UTC range from midnight on from to
        // midnight after to, so the whole of the last day is included.
        var fromUtc = from.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        var toExclusive = to.AddDays(1).ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc);
        // The manual price source's stored value serves as the "changed by" id, and the resolver
        // below turns it into "Administrator".
        var byId = PriceSource.Manual.ToDb();
        // Only registrations and price updates are kept. The newest comes first, and the sequence
        // number orders changes made at the same instant.
        var events = await _db.V1_PriceTimelineEntries.AsNoTracking()
            .Where(t => t.TenantId == actor.TenantId && t.EffectiveAtUtc >= fromUtc && t.EffectiveAtUtc < toExclusive
                     && (t.ChangeReason == "new_item_registration" || t.ChangeReason == "price_update"))
            .OrderByDescending(t => t.EffectiveAtUtc)
            .ThenByDescending(t => t.SequenceNo)
            .ToListAsync(ct);
        var names = await ProductNamesAsync(actor.TenantId, events.Select(e => e.ItemId).Distinct().ToList(), ct);
        var rows = events.Select(t =>
        {
            var name = names.GetValueOrDefault(t.ItemId);
            // Without a recorded old price, the old price falls back to the new price.
            var oldMinor = t.OldSellPriceMinor ?? t.SellPriceMinor;
            // A registration counts as having an old price even when none was recorded, so it
            // shows the new price as the old one.
            var hasOldPrice = t.OldSellPriceMinor is not null || t.ChangeReason == "new_item_registration";
            // The percent change needs a real, non-zero old price: from 2000 to 2500 gives 25. It
            // is null otherwise, so it never divides by zero.
            var pct = oldMinor != 0 && t.OldSellPriceMinor is not null ? ((t.SellPriceMinor - oldMinor) * 100m) / oldMinor : (decimal?)null;
            return new PriceChangeRow(
                t.EffectiveAtUtc, t.ItemId, name?.Sku ?? string.Empty, name is null ? "—" : ProductTitle.CompoundTitle(name.Title, name.Edition),
                name?.Base ?? "each", hasOldPrice ? oldMinor : null, t.SellPriceMinor, pct, t.ChangeReason,
                SellPriceRef.From(new SellPriceRef(
                    oldMinor, t.SellPriceMinor, byId, null, t.ChangeReason, DateOnly.FromDateTime(t.EffectiveAtUtc)), resolve: id => id == byId ? "Administrator" : null))
            {
                UserId = t.ChangedBy,
            };
        }).ToList();
        return new PriceChangesDto(from, to, true, actor.CanManageCost, rows);
    }
}
