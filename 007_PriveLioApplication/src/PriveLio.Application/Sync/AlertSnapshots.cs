/*
 * Builds a per-branch alerts snapshot covering low stock, expired lots, near-expiry lots and
 * customers over their credit limit, and queues it in the outbox only when it has changed enough
 * to resend. PublishIfChangedAsync checks pairing and the check cadence. It calls BuildAsync for
 * the payload plus two hashes and compares them with the last record from CloudSnapshotMemory. It
 * then writes the outbox row inside the unit of work and remembers what was sent. The identity
 * hash tracks which entities are listed, while the content hash tracks everything shown, and the
 * difference sets the resend wait.
 */
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>
/// Dashboard payload for the cloud store-detail page. Alert watchlists are evaluated against
/// the same rules the till uses (low-stock = <see cref="Catalog.ProductFilters.IsLow"/>,
/// expiry = <c>StockReportService.ExpiryBatchesAsync</c>) and are pushed only when they change.
/// </summary>
public sealed class AlertSnapshots(IStoreDb db, Outbox outbox, IClock clock, UnitOfWork uow,
    CloudSnapshotMemory memory, ILedgerQueries ledger)
{
    public const string EventType = "store.alerts_snapshot";
    /// <summary>Per-rule list cap. Counts stay TRUE totals.</summary>
    public const int MaxItems = 25;
    /// <summary>
    /// Cadence handed to memory.Due; it only gates whether a rebuild is attempted, not whether a
    /// send happens.
    /// </summary>
    public static readonly TimeSpan CheckEvery = TimeSpan.FromMinutes(2);
    /// <summary>Wait before re-sending after the watchlist identity changed.</summary>
    public static readonly TimeSpan MinGap = TimeSpan.FromMinutes(5);
    /// <summary>Wait before re-sending a content-only change.</summary>
    public static readonly TimeSpan RefreshEvery = TimeSpan.FromHours(1);

    /// <summary>
    /// Returns true only when an outbox row was written; every early exit returns false.
    /// </summary>
    public async Task<bool> PublishIfChangedAsync(CancellationToken ct)
    {
        var s = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (s is null || !s.IsPaired) return false;   // dev/un-paired store: no sink

        var now = clock.UtcNow;
        // When nothing has been recorded yet, last is null and the Due check below is bypassed, so
        // the first snapshot is built right away.
        var last = await memory.LastAsync(db, s.BranchId, EventType, ct);
        // Not-due → return BEFORE any heavy work (the watchlist load is the expensive part).
        if (!memory.Due(EventType, now, CheckEvery) && last is not null) return false;

        var (payload, identity, content) = await BuildAsync(s, ct);
        if (last is not null)
        {
            // Worked example: sent 3 minutes ago with a different identity gives 3 < 5 minutes, so
            // skip; same identity with new content sent 30 minutes ago gives 30 minutes < 1 hour,
            // so skip. A negative gap skips the wait entirely, so changed content is sent.
            var gap = now - last.AtUtc;
            // Unchanged content is never re-sent; a changed identity waits MinGap,
            // a content-only change (same identity) waits RefreshEvery.
            if (last.Content == content
                || (gap >= TimeSpan.Zero && gap < (last.Identity == identity ? RefreshEvery : MinGap)))
                return false;
        }
        // The row is added through the unit of work; if the write throws, Remember below is never
        // reached and the next check tries again.
        await uow.WriteAsync(async () =>
        {
            await outbox.AddAsync(CloudChangeService.CloudActor(s, null), EventType, "store_alerts", s.BranchId,
                payload, ct, 1);
            return true;
        }, ct);
        // Recorded after the write so the next comparison uses this identity, content and time.
        memory.Remember(EventType, new CloudSnapshotMemory.Sent(identity, content, now));
        return true;
    }

    /// <summary>
    /// Returns the wire payload, a hash of which entities are flagged, and a hash of everything
    /// displayed.
    /// </summary>
    private async Task<(object Payload, string Identity, string Content)> BuildAsync(StoreSettings s,
        CancellationToken ct)
    {
        var tenant = s.TenantId;
        var today = clock.BusinessDate(clock.UtcNow);
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        var items = new List<object>();
        var ids = new List<string>();

        if (s.AlertLowStock)
        {
            var products = await db.Products.AsNoTracking()
                .Where(p => p.TenantId == tenant && p.Status == ProductStatus.Active
                            && p.ReorderLevelQty != null && p.ReorderLevelQty > 0)
                .Select(p => new
                {
                    p.Id, p.Sku, p.Title, p.Variant, p.ReorderLevelQty, p.RestockQty,
                    Base = p.Units.Where(u => u.IsBase).Select(u => u.Code).FirstOrDefault()
                })
                .ToListAsync(ct);
            // Skips the stock query when there are no candidate products; a product absent from
            // the result counts as zero on hand via GetValueOrDefault.
            var onHand = products.Count == 0
                ? new Dictionary<Guid, decimal>()
                : await Catalog.ProductFilters.SellableAsync(db, tenant, null, products.Select(l => l.Id).ToList(), ct);
            // Lowest quantity first, with ties broken by title and then SKU so the order is stable
            // between runs.
            var low = products.Select(p => (p, qty: onHand.GetValueOrDefault(p.Id)))
                .Where(x => Catalog.ProductFilters.IsLow(x.qty, x.p.ReorderLevelQty))
                .OrderBy(x => x.qty)
                .ThenBy(x => x.p.Title, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(x => x.p.Sku, StringComparer.Ordinal)
                .ToList();
            if (low.Count > 0)
            {
                items.Add(new
                {
                    rule = "low_stock",
                    count = low.Count,
                    items = low.Take(MaxItems).Select(x => new
                    { productId = x.p.Id, sku = x.p.Sku, title = Title(x.p.Title, x.p.Variant),
                      baseUnitCode = x.p.Base ?? string.Empty, onHandQty = x.qty,
                      reorderLevelQty = x.p.ReorderLevelQty, restockQty = x.p.RestockQty }).ToList()
                });
                // Identity uses the full flagged list, not the capped one, with ordinally sorted
                // GUIDs, so quantity changes that only reorder items leave it unchanged.
                ids.Add("low_stock:" + string.Join(',', low.Select(x => x.p.Id.ToString("N")).Order(StringComparer.Ordinal)));
            }
        }

        if (s.AlertNearExpiry)
        {
            var (lots, _) = await Reporting.StockReportService.ExpiryBatchesAsync(db, tenant, today, ct);
            // Splits lots into two buckets: DaysLeft -1 is expired; with a horizon of 30, DaysLeft
            // 0 to 30 is near expiry and 31 is dropped.
            foreach (var (key, rows) in new (string Key, List<NearExpiryRowDto> Rows)[]
                     {
                         ("expired_stock", lots.Where(r => r.DaysLeft < 0).ToList()),
                         ("near_expiry", lots.Where(r => r.DaysLeft >= 0 && r.DaysLeft <= s.AlertNearExpiryDays).ToList()),
                     })
            {
                // An empty bucket adds neither an item nor an identity part, so a rule disappears
                // from the payload when it clears.
                if (rows.Count == 0) continue;
                // Earliest expiry first, then title and SKU as tie-breakers.
                var ordered = rows.OrderBy(r => r.ExpiryDate).ThenBy(r => r.Title, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(r => r.Sku, StringComparer.Ordinal).ToList();
                items.Add(new
                {
                    rule = key,
                    count = ordered.Count,
                    // The rule is horizon-sensitive — echo it.
                    horizonDays = s.AlertNearExpiryDays,
                    items = ordered.Take(MaxItems).Select(r => new
                    { productId = r.ProductId, sku = r.Sku, title = Title(r.Title, r.Variant),
                      baseUnitCode = r.BaseUnitCode, expiryDate = r.ExpiryDate,
                      daysLeft = r.DaysLeft, estimatedQty = r.EstimatedQty,
                      receiptNumber = r.ReceiptNumber, batchNo = r.BatchNo }).ToList()
                });
                // Integer horizon in identity: editing the threshold changes the identity.
                ids.Add($"{key}:{s.AlertNearExpiryDays}:" + string.Join(',',
                    ordered.Select(r => $"{r.ProductId:N}@{r.ExpiryDate:yyyy-MM-dd}{(r.BatchNo != null ? "#" + r.BatchNo : string.Empty)}").Order(StringComparer.Ordinal)));
            }
        }

        if (s.AlertOverCreditLimit)
        {
            // Only customers with a limit in force are checked; with none, the ledger query is
            // skipped.
            var customers = await Parties.CustomerGroupService.LimitsInForceAsync(db, tenant, ct);
            if (customers.Count > 0)
            {
                // Receivable balance per customer.
                var owed = await ledger.PartyBalancesAsync("1100", ct);
                // Strictly greater than the limit; a customer missing from the balances counts as
                // owing zero. Sorted by excess descending, so owing 1500 against 1000 ranks above
                // 1200 against 1000.
                var over = customers.Select(c => (c.Id, c.Name, c.Limit, Owed: owed.GetValueOrDefault(c.Id)))
                    .Where(x => x.Owed > x.Limit)
                    .OrderByDescending(x => x.Owed - x.Limit)
                    .ThenBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                    .ToList();
                if (over.Count > 0)
                {
                    items.Add(new
                    {
                        rule = "over_credit_limit",
                        count = over.Count,
                        items = over.Take(MaxItems).Select(x => new
                        { customerId = x.Id, name = x.Name, owedAmount = x.Owed, limit = x.Limit }).ToList()
                    });
                    ids.Add("over_credit_limit:" + string.Join(',',
                        over.Select(x => x.Id.ToString("N")).Order(StringComparer.Ordinal)));
                }
            }
        }

        var thresholds = new
        {
            alertLowStock = s.AlertLowStock, alertNearExpiry = s.AlertNearExpiry,
            alertNearExpiryDays = s.AlertNearExpiryDays, alertOverCreditLimit = s.AlertOverCreditLimit,
        };
        // Identity hashes the thresholds and the sorted id lists, so toggling a rule or changing
        // membership changes it, while quantity or amount changes do not.
        var identity = RequestHash.OfText(System.Text.Json.JsonSerializer.Serialize(
            new { thresholds, ids }, Contracts.ApiJson.Options));
        // businessDate is inside content: a business-day rollover changes the content.
        var content = RequestHash.OfText(System.Text.Json.JsonSerializer.Serialize(
            new { businessDate = today, thresholds, items }, Contracts.ApiJson.Options));
        // Both hashes travel in the payload alongside the uncapped counts and the capped item
        // lists.
        var payload = new
        {
            branchId = s.BranchId,
            branchCode = branch.Code,
            businessDate = today,
            thresholds,
            items,
            identityHash = identity,
            contentHash = content,
            lots = "lots",
        };
        return (payload, identity, content);
    }

    /// <summary>Display title — the variant is part of the stock identity and must cross the wire with it.</summary>
    internal static string Title(string title, string? variant) =>
        string.IsNullOrWhiteSpace(variant) ? title : $"{title} {variant}";
}
