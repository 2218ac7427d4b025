/*
 * Builds the figures for the dashboard and the counts for the sidebar badges, gated by the actor's
 * permissions. A section the actor may not see comes back null or empty, never as zero. GetAsync
 * puts together the sales figures (SalesAsync, TendersAsync), the alert list (AttentionAsync,
 * which ends with UpdateAlertsAsync), the money panel, the setup checklist and recent activity.
 * BadgesAsync counts the same kinds of thing as several alerts and reuses FbrWaitingAsync,
 * OpenClaimsAsync and CanSeeClaims for them. The class keeps no state of its own beyond the
 * injected services, and its queries only read; nothing here saves changes.
 */
using PriveLio.Application.Catalog;
using PriveLio.Application.Operations;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Inventory;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Reporting;

/// <summary>
/// The dashboard: today's sales against yesterday's, the month so far, the tenders taken
/// today, and anything that wants a response.
/// </summary>
public sealed partial class DashboardService
{
    /// <summary>
    /// Store database; every query in this class only reads from it.
    /// </summary>
    private readonly IStoreDb db;
    /// <summary>
    /// Ledger queries, used for balances per account and per party.
    /// </summary>
    private readonly ILedgerQueries ledger;
    /// <summary>
    /// Gives the current UTC instant and turns it into the business date that all the sales and
    /// alert checks compare against.
    /// </summary>
    private readonly IClock clock;
    /// <summary>
    /// Source of the recent activity entries shown to actors with audit.view.
    /// </summary>
    private readonly AuditLogService audit;
    /// <summary>
    /// Licence state and trial days, read for the licence, trial and cloud add-on alerts.
    /// </summary>
    private readonly Licensing.LicenceService licence;
    private readonly Fiscal.FiscalService fiscal;
    /// <summary>
    /// Reports the update on offer and whether it can install, for UpdateAlertsAsync.
    /// </summary>
    private readonly Licensing.UpdateService updates;
    /// <summary>
    /// Holds the store's current and next LAN certificates, which the tills' fingerprints are
    /// checked against.
    /// </summary>
    private readonly Identity.ILanEndpoint lan;
    /// <summary>
    /// Counts the online payments that need a manager, for the online payments alert.
    /// </summary>
    private readonly Payments.PaymentIntentService onlinePayments;

    public DashboardService(
        IStoreDb db, ILedgerQueries ledger, IClock clock, AuditLogService audit,
        Licensing.LicenceService licence, Fiscal.FiscalService fiscal,
        Licensing.UpdateService updates, Identity.ILanEndpoint lan,
        Payments.PaymentIntentService onlinePayments)
    {
        this.db = db;
        this.ledger = ledger;
        this.clock = clock;
        this.audit = audit;
        this.licence = licence;
        this.fiscal = fiscal;
        this.updates = updates;
        this.lan = lan;
        this.onlinePayments = onlinePayments;
    }

    /// <summary>
    /// Counts for the sidebar badges: only those this actor may see, each narrowed to the tenant.
    /// </summary>
    public async Task<NavBadgesDto> BadgesAsync(Actor actor, CancellationToken ct)
    {
        // Either permission is enough here, so an actor with only sale.post gets the badges even
        // though GetAsync insists on dashboard.view.
        if (!actor.Can("dashboard.view") && !actor.Can("sale.post"))
        {
            throw new PriveLio.Domain.Common.PermissionDeniedException("dashboard.view");
        }

        var tenantId = actor.TenantId;

        // Each badge is null when the actor may not see it, which hides the badge; a visible badge
        // with nothing waiting is 0.
        int? orders = actor.Can("sale.post") || actor.Can("reports.view")
            ? await db.CustomerOrders.AsNoTracking()
                .CountAsync(o => o.TenantId == tenantId
                    && o.Status == Domain.Sales.OrderStatus.Open, ct)
            : null;

        // Counts bills and credit notes alike, unlike the FBR alert, which passes billsOnly.
        int? fbr = actor.Can("reports.view") || actor.Can("store.configure")
            ? await FbrWaitingAsync(tenantId, ct)
            : null;

        // The cloud badge adds two counts, each awaited in turn: for example 2 changes in conflict
        // and 1 dead-lettered event show as 3.
        int? cloud = actor.Can("store.configure") || actor.Can("catalog.edit")
            ? await db.InboundChanges.AsNoTracking()
                .CountAsync(c => c.Status == Domain.Store.InboundChangeStatus.Conflict, ct)
              + await db.OutboxEvents.AsNoTracking()
                .CountAsync(e => e.Status == Domain.Operations.OutboxStatus.DeadLetter, ct)
            : null;

        // Same query as the incoming transfers alert, so the badge and the alert agree.
        int? incoming = actor.Can("stock.adjust")
            ? await db.IncomingTransfers.AsNoTracking()
                .CountAsync(x => x.TenantId == tenantId
                    && x.Status == IncomingTransferStatus.Arrived, ct)
            : null;

        // Only the number of open claims is used here; the amounts are summed in the alert
        // instead.
        int? claims = CanSeeClaims(actor)
            ? (await OpenClaimsAsync(tenantId, ct)).Count
            : null;

        int? review = actor.Can("catalog.edit")
            ? await db.Products.AsNoTracking()
                .CountAsync(p => p.TenantId == tenantId && p.NeedsReview, ct)
            : null;

        return new NavBadgesDto(orders, fbr, cloud, incoming, claims, review);
    }

    /// <summary>
    /// Customers owing more than their credit limit. The limits and the balances are read
    /// once each and set against each other here rather than per customer.
    /// </summary>
    private async Task<int> OverCreditLimitAsync(Guid tenantId, CancellationToken ct)
    {
        // Customers with a credit limit in force; with none there is nothing to compare, so the
        // ledger is not read at all.
        var limits = await Parties.CustomerGroupService.LimitsInForceAsync(db, tenantId, ct);
        if (limits.Count == 0)
        {
            return 0;
        }

        // One call returns the balances of all parties under this code, so no customer needs its
        // own query.
        var owed = await ledger.PartyBalancesAsync("1100", ct);

        // Counts an entry when the balance of its first item exceeds its third item: a balance of
        // 15,000 against 10,000 counts, 10,000 against 10,000 does not. A party missing from the
        // balances reads as 0.
        return limits.Count(c => owed.GetValueOrDefault(c.Item1) > c.Item3);
    }

    public async Task<DashboardDto> GetAsync(Actor actor, CancellationToken ct)
    {
        // Unlike BadgesAsync, the full dashboard requires dashboard.view itself.
        actor.Require("dashboard.view");

        // Worked out once, so every section of the dashboard uses the same business day.
        var today = clock.BusinessDate(clock.UtcNow);

        // One permission governs both the sales figures and the profit flag.
        var canSales = actor.Can("reports.view");

        // Sales figures are the lines of posted sales less what was returned. The month is
        // everything since the first and the series the last 30 days; both are filtered
        // from one query.
        DashboardDayDto? todayFigures = null, yesterday = null;
        // Left null unless the actor may see sales, which the DTO passes on as hidden sections.
        DashboardPeriodDto? month = null;
        IReadOnlyList<DashboardPointDto>? series = null;
        IReadOnlyList<DashboardTitleDto>? titles = null;
        IReadOnlyList<DashboardTenderDto>? tenders = null;

        // Sales and tenders are only queried for actors with reports.view.
        if (canSales)
        {
            (todayFigures, yesterday, month, series, titles) = await SalesAsync(actor, today, ct);
            tenders = await TendersAsync(actor, today, ct);
        }

        // The awaits for Attention, Money and Checklist inside this argument list run one after
        // another, in order. Activity is the latest 8 audit entries, and is null without
        // audit.view.
        return new DashboardDto(
            today,
            CanSeeSales: canSales,
            CanSeeProfit: canSales,
            todayFigures,
            yesterday,
            month,
            series,
            tenders,
            titles,
            Attention: await AttentionAsync(actor, today, ct),
            Money: await MoneyAsync(actor, today, ct),
            Checklist: await ChecklistAsync(actor, ct),
            Activity: actor.Can("audit.view")
                ? (await audit.LatestAsync(actor, 8, ct))
                    .Select(a => new DashboardActivityDto(a.AtUtc, a.Action, a.Label, a.StaffName))
                    .ToList()
                : null);
    }

    // Fiscal documents in FBR invoicing mode that are neither posted nor void.
    private Task<int> FbrWaitingAsync(Guid tenantId, CancellationToken ct, bool billsOnly = false)
        => db.FiscalDocuments.AsNoTracking()
            .CountAsync(d => d.TenantId == tenantId
                          && d.Mode == Domain.Fiscal.FiscalMode.Pral
                          && d.Status != Domain.Fiscal.FiscalStatus.Accepted
                          && d.Status != Domain.Fiscal.FiscalStatus.Cancelled
                          && (!billsOnly || d.Kind == Domain.Fiscal.FiscalDocumentKind.Sale), ct);

    /// <summary>
    /// Money accounts are these codes and any account whose parent code is one of them; only direct
    /// children are picked up, not deeper descendants.
    /// </summary>
    private static readonly string[] MoneyAccounts =
        ["1000", "1010", "1020", "1030", "1031"];

    /// <summary>The cash and bank balances, what customers owe and what is owed to suppliers.</summary>
    private async Task<DashboardMoneyDto?> MoneyAsync(Actor actor, DateOnly today, CancellationToken ct)
    {
        // Null hides the money panel when the actor lacks accounting.view.
        if (!actor.Can("accounting.view"))
        {
            return null;
        }

        // Each account's balance up to today is debit minus credit; an account with no totals
        // shows 0 through GetValueOrDefault.
        var balances = (await ledger.AccountTotalsAsync(actor.TenantId, today, ct))
            .ToDictionary(t => t.Code, t => t.Debit - t.Credit);
        // The accounts are sorted by code, so each parent sorts ahead of children whose codes
        // extend its own.
        var accounts = (await db.Accounts.AsNoTracking()
                .Where(a => a.TenantId == actor.TenantId && (MoneyAccounts.Contains(a.Code) || MoneyAccounts.Contains(a.ParentCode!)))
                .OrderBy(a => a.Code)
                .ToListAsync(ct))
            .Select(a => new DashboardAccountDto(a.Code, a.Name, balances.GetValueOrDefault(a.Code)))
            .ToList();

        // Only positive party balances add up: one party at 4,000 and another at -500 give 4,000,
        // because a party in credit does not lower the total.
        var customers = (await ledger.PartyBalancesAsync("1100", ct)).Values.Where(b => b > 0m).Sum();
        // Only negative balances count here, and the sign is flipped when returned: -5,000 and
        // -2,000 give 7,000, while a supplier party at +300 is left out.
        var suppliers = (await ledger.PartyBalancesAsync("2000", ct)).Values.Where(b => b < 0m).Sum();

        return new DashboardMoneyDto(accounts, customers, -suppliers);
    }

    /// <summary>The changeover steps; <c>printer</c> is the till's own, so it is never done here.</summary>
    private async Task<IReadOnlyList<DashboardStepDto>> ChecklistAsync(Actor actor, CancellationToken ct)
    {
        // Only actors who can configure the store see the checklist.
        if (!actor.Can("store.configure"))
        {
            return [];
        }

        var t = actor.TenantId;
        // Each step's done flag comes from its own query, awaited in turn as the list is built.
        // Staff counts as done only with more than one staff record, so a single record leaves the
        // step open. Printer is always false because it is set up on each till.
        return
        [
            new("items", "Add your items", "Import them from a spreadsheet or add them one by one",
                await db.Products.AnyAsync(p => p.TenantId == t, ct), "imports"),
            new("opening_stock", "Enter the stock on hand", "Count what is on the shelves",
                await db.StockLots.AnyAsync(l => l.TenantId == t, ct), "stock"),
            new("khata", "Bring over the khata", "What each customer and supplier owed on the day you start",
                await db.PartyOpeningBalances.AnyAsync(o => o.TenantId == t, ct), "khata", Optional: true),
            new("staff", "Add your staff", "Each cashier signs in with their own PIN",
                await db.Staff.CountAsync(s => s.TenantId == t, ct) > 1, "staff", Optional: true),
            new("printer", "Set up the receipt printer", "On each till, in Settings", false, "settings"),
        ];
    }

    /// <summary>Returns to suppliers whose claim is not yet met by credit notes.</summary>
    private async Task<IReadOnlyList<decimal>> OpenClaimsAsync(Guid tenantId, CancellationToken ct)
    {
        // Loads every supplier return of the tenant, with only its id and claim total.
        var claims = await db.SupplierReturns.AsNoTracking()
            .Where(r => r.TenantId == tenantId)
            .Select(r => new { r.Id, r.ClaimTotal })
            .ToListAsync(ct);

        // The id list becomes a Contains filter, so credit notes for all the returns come back in
        // one query.
        var ids = claims.Select(c => c.Id).ToList();
        // What has been settled against a return is its credit note amounts plus what was written
        // off, summed per return.
        var settled = (await db.SupplierCreditNotes.AsNoTracking()
            .Where(n => ids.Contains(n.ReturnId))
            .Select(n => new { n.ReturnId, n.Amount, n.WrittenOff })
            .ToListAsync(ct))
            .GroupBy(n => n.ReturnId)
            .ToDictionary(g => g.Key, g => g.Sum(n => n.Amount + n.WrittenOff));

        // The open amount is the claim less what was settled: a claim of 10,000 with notes of
        // 6,000 and 1,000 written off leaves 3,000. Returns settled in full or beyond drop out.
        return claims.Select(c => c.ClaimTotal - settled.GetValueOrDefault(c.Id))
                     .Where(open => open > 0m)
                     .ToList();
    }

    /// <summary>The till counts these, the back office each of the three.</summary>
    private static bool CanSeeClaims(Actor actor)
        => actor.Can("supplier_return.post")
            || actor.Can("supplier_credit.post")
            || actor.Can("reports.view");

    /// <summary>
    /// Puts the count in front of the matching word, with group separators for counts other than 1:
    /// Plural(1, "item", "items") gives "1 item", Plural(1234, ...) gives "1,234 items" and
    /// Plural(0, ...) gives "0 items". The separator follows the current culture.
    /// </summary>
    internal static string Plural(int n, string one, string many)
        => n == 1 ? $"1 {one}" : $"{n:#,##0} {many}";

    /// <summary>
    /// The alerts this actor may act on, each shown only while its count is above zero.
    /// </summary>
    internal async Task<IReadOnlyList<DashboardAlertDto>> AttentionAsync(Actor actor, DateOnly today, CancellationToken ct)
    {
        // Alerts appear in the order the checks below add them.
        var alerts = new List<DashboardAlertDto>();

        // Orders with items held for a customer: those whose hold has run out, and those
        // still within it (or held without an end date).
        if (actor.Can("sale.post") || actor.Can("reports.view"))
        {
            // One row per reserved line of an open order, each carrying the order id and its hold
            // end. An order with several reserved lines appears several times, hence the Distinct
            // on the id below.
            var lines = await db.CustomerOrderLines.AsNoTracking()
                .Where(l => l.ReservedBaseQty > 0)
                .Join(db.CustomerOrders.AsNoTracking()
                        .Where(o => o.TenantId == actor.TenantId
                            && o.Status == Domain.Sales.OrderStatus.Open),
                    l => l.OrderId, o => o.Id, (l, o) => new { o.Id, o.ReserveUntil })
                .ToListAsync(ct);
            // A null ReserveUntil never compares as earlier than today, so an order with no end
            // date is counted as held, not lapsed. Every line of an order shares the same end, so
            // an order lands in only one of the two counts.
            var lapsed = lines.Where(l => l.ReserveUntil < today).Select(l => l.Id).Distinct().Count();
            var held = lines.Where(l => l.ReserveUntil is null || l.ReserveUntil >= today)
                .Select(l => l.Id).Distinct().Count();

            // Local helper that skips any alert whose count is zero.
            void add(string key, string icon, string tone, string text, int count, string link)
            {
                if (count > 0)
                {
                    alerts.Add(new DashboardAlertDto(key, icon, tone, text, count, link));
                }
            }

            add("orders_lapsed", "bi-hourglass-bottom", "warning",
                Plural(lapsed, "customer order's hold has", "customer orders' holds have") + " run out: hold again or hand over",
                lapsed, "pending");
            add("orders_held", "bi-bag-check", "info",
                Plural(held, "customer order has", "customer orders have") + " items held for pickup",
                held, "pending");
        }

        if (actor.Can("stock.adjust"))
        {
            // Same count as the incoming transfers badge.
            var incoming = await db.IncomingTransfers.AsNoTracking()
                .CountAsync(x => x.TenantId == actor.TenantId
                    && x.Status == IncomingTransferStatus.Arrived, ct);

            if (incoming > 0)
            {
                alerts.Add(new DashboardAlertDto("incoming_transfers", "bi-truck", "warning",
                    $"{Plural(incoming, "transfer from another branch", "transfers from other branches")} to count in",
                    incoming, "transfers"));
            }
        }

        // SingleAsync expects exactly one settings row and throws on none or several; only the
        // four alert switches are read here.
        var flags = await db.StoreSettings.AsNoTracking()
            .Select(x => new { x.AlertLowStock, x.AlertNearExpiry, x.AlertNearExpiryDays, x.AlertOverCreditLimit })
            .SingleAsync(ct);

        var (asLow, asNear, nearDays, asOver) = (flags.AlertLowStock, flags.AlertNearExpiry, flags.AlertNearExpiryDays, flags.AlertOverCreditLimit);

        // stock.view gates the low stock, expiry and stale label alerts together.
        if (actor.Can("stock.view"))
        {
            if (asLow)
            {
                // Skipped entirely when the low stock alert is switched off in settings.
                var low = await StockReportService.BelowReorderLevelAsync(db, actor.TenantId, ct);
                if (low > 0) alerts.Add(new DashboardAlertDto("low_stock", "bi-cart-plus", "warning",
                    $"{Plural(low, "item is", "items are")} at or below the reorder level",
                    low, "reports?tab=low"));
            }

            // Stale labels are looked up whether or not expiry alerts are on. Their alert is added
            // after the expiry ones, so the order is low stock, expired, near expiry, labels.
            var stale = await LabelService.StaleAsync(db, actor.TenantId, today, ct);

            if (asNear)
            {
                var batches = await StockReportService.ExpiryBatchesAsync(db, actor.TenantId, today, ct);
                // A negative DaysLeft means expired. With nearDays at 30, batches at 0 and at 30
                // days left count as soon, one at 31 does not, and one at -2 counts as expired.
                var expired = batches.Item1.Count(b => b.DaysLeft < 0);
                var soon = batches.Item1.Count(b => b.DaysLeft >= 0 && b.DaysLeft <= nearDays);
                if (expired > 0) alerts.Add(new DashboardAlertDto("expired_stock", "bi-calendar-x", "danger",
                    $"{Plural(expired, "batch has", "batches have")} passed its expiry date", expired, "reports?tab=expiry"));
                if (soon > 0) alerts.Add(new DashboardAlertDto("near_expiry", "bi-calendar-event", "warning",
                    $"{Plural(soon, "batch expires", "batches expire")} within {Plural(nearDays, "day", "days")}",
                    soon, "reports?tab=expiry"));
            }

            if (stale.Count > 0) alerts.Add(new DashboardAlertDto("labels_old_price", "bi-tags", "warning",
                Plural(stale.Count, "shelf label shows", "shelf labels show") + " an old price: print again",
                stale.Count, "labels"));
        }

        // Needs both the store setting and one of the two permissions.
        if (asOver && (actor.Can("payment.receive") || actor.Can("reports.view")))
        {
            var over = await OverCreditLimitAsync(actor.TenantId, ct);
            if (over > 0) alerts.Add(new DashboardAlertDto("over_credit_limit", "bi-exclamation-diamond", "warning",
                $"{Plural(over, "customer owes", "customers owe")} more than the credit limit", over, "khata?balance=over_limit"));
        }

        if (CanSeeClaims(actor))
        {
            var claims = await OpenClaimsAsync(actor.TenantId, ct);
            // The alert text carries the total still open, in rupees with two decimals.
            if (claims.Count > 0) alerts.Add(new DashboardAlertDto("supplier_claims", "bi-arrow-return-left", "info",
                $"{Plural(claims.Count, "return to a supplier", "returns to suppliers")} not credited yet " +
                $"(Rs {claims.Sum():#,##0.00})", claims.Count, "supplier-returns"));
        }

        if (actor.Can("catalog.edit"))
        {
            // Same count as the review badge: products added at the till that are flagged for
            // review.
            var own = await db.Products.AsNoTracking().CountAsync(p => p.TenantId == actor.TenantId && p.NeedsReview, ct);
            if (own > 0) alerts.Add(new DashboardAlertDto("items_need_review", "bi-upc-scan", "info",
                $"{Plural(own, "item was", "items were")} added at the till: check the name, price and category",
                own, "catalog?review=true"));
        }

        // Same two counts as the cloud badge, but shown as two alerts with different tones.
        if (actor.Can("store.configure") || actor.Can("catalog.edit"))
        {
            var cloud = await db.InboundChanges.AsNoTracking().CountAsync(c => c.Status == Domain.Store.InboundChangeStatus.Conflict, ct);
            var refused = await db.OutboxEvents.AsNoTracking().CountAsync(e => e.Status == Domain.Operations.OutboxStatus.DeadLetter, ct);
            if (cloud > 0) alerts.Add(new DashboardAlertDto("cloud_conflicts", "bi-cloud-arrow-down", "warning",
                $"{Plural(cloud, "change from PriveLio Cloud needs", "changes from PriveLio Cloud need")} a decision",
                cloud, "sync"));
            if (refused > 0) alerts.Add(new DashboardAlertDto("cloud_dead_letters", "bi-cloud-slash", "danger",
                $"{Plural(refused, "record was", "records were")} refused by PriveLio Cloud",
                refused, "sync"));
        }

        if (actor.Can("sale.return") || actor.Can("reports.view"))
        {
            // The count itself comes from the payment intent service.
            var awaiting = await onlinePayments.AttentionCountAsync(actor.TenantId, ct);

            if (awaiting > 0) alerts.Add(new DashboardAlertDto("online_payments", "bi-qr-code-scan",
                "danger", $"{Plural(awaiting, "online payment needs", "online payments need")} a manager",
                awaiting, "online-payments"));
        }

        // Bills only: credit notes waiting for FBR are not counted here.
        if (actor.Can("reports.view"))
        {
            // billsOnly limits the count to sale documents.
            var waiting = await FbrWaitingAsync(actor.TenantId, ct, billsOnly: true);

            if (waiting > 0)
            {
                alerts.Add(new DashboardAlertDto("fbr_waiting", "bi-send-exclamation", "warning",
                    $"{Plural(waiting, "bill is", "bills are")} not with FBR yet", waiting, "sales?status=fbr_pending"));
            }
        }

        // Backups, licence and updates: only someone with the settings can act on these.
        if (actor.Can("store.configure"))
        {
            // Reads the whole settings row this time, since the backup, update and window fields
            // are all needed.
            var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);

            // Taken once, so the backup, update and certificate checks all measure against the
            // same instant.
            var now = clock.UtcNow;

            // The pattern binds lastAt only when a backup exists; the overdue check runs only in
            // that case.
            if (s.LastBackupAtUtc is not { } lastAt)
            {
                alerts.Add(new DashboardAlertDto("backup_none", "bi-hdd",
                    "danger", "No backup of the store database yet", 1, "sync"));
            }
            else if (Settings.BackupSchedule.IsOverdue(s, now))
            {
                // The day count is truncated, so 9.8 days since the last backup shows as 9.
                alerts.Add(new DashboardAlertDto("backup_overdue", "bi-hdd", "danger",
                    $"No successful backup for {(int)(now - lastAt).TotalDays} days: see Settings › Backups",
                    1, "settings?section=backups"));
            }

            // The failure and copy failure alerts are separate from the overdue check and can
            // appear alongside it.
            if (s.LastBackupError is { Length: > 0 })
            {
                alerts.Add(new DashboardAlertDto("backup_failed", "bi-exclamation-octagon", "danger",
                    "The last backup failed: see Sync & FBR", 1, "sync"));
            }

            // The copy to the second folder can fail while the main backup went through.
            if (s.LastBackupCopyError is { Length: > 0 })
            {
                alerts.Add(new DashboardAlertDto("backup_copy_failed", "bi-usb-drive", "warning",
                    "The last backup was not copied to the second folder: see Settings › Backups",
                    1, "settings?section=backups"));
            }

            // A null protected key is what marks the backups as unencrypted.
            if (s.BackupKeyProtected is null)
            {
                alerts.Add(new DashboardAlertDto("backup_unencrypted", "bi-shield-exclamation", "warning",
                    "Backups are not encrypted: set a backup password", 1, "sync"));
            }

            // Licence states other than the three handled below add no alert.
            var lic = await licence.StatusAsync(ct);

            switch (lic.State)
            {
                case "grace":
                    alerts.Add(new DashboardAlertDto("licence_grace", "bi-key", "warning",
                        "Licence: connect to PriveLio Cloud soon to renew it", 1, "sync"));
                    break;
                case "restricted":
                    alerts.Add(new DashboardAlertDto("licence_restricted", "bi-key", "danger",
                        "Licence ran out: new sales and purchases are stopped", 1, "sync"));
                    break;
                case "suspended":
                    alerts.Add(new DashboardAlertDto("licence_suspended", "bi-key", "danger",
                        "Licence suspended: new sales and purchases are stopped", 1, "sync"));
                    break;
            }

            // The trial alert turns from info to danger at 3 days left or fewer.
            if (lic is { Trial: true, TrialDaysLeft: { } trialDays })
            {
                alerts.Add(new DashboardAlertDto("trial", "bi-hourglass-split",
                    trialDays <= 3 ? "danger" : "info",
                    trialDays == 1 ? "Free trial: 1 day left" : $"Free trial: {trialDays} days left",
                    1, "sync"));
            }

            // The cloud plan is a separate add-on: its state is shown here rather than
            // inferred from a sync that has stopped.
            switch (lic.CloudAddon)
            {
                // Cloud add-on states other than grace and ended add nothing.
                case "grace":
                    alerts.Add(new DashboardAlertDto("cloud_addon_grace", "bi-cloud",
                        "warning", "Cloud plan ended: renew it to keep syncing", 1, "sync"));
                    break;
                case "ended":
                    alerts.Add(new DashboardAlertDto("cloud_addon_ended", "bi-cloud",
                        "info", "Cloud plan ended: syncing stopped, selling goes on", 1, "sync"));
                    break;
            }

            // The callback drops zero counts, so UpdateAlertsAsync can call it without checking
            // first.
            await UpdateAlertsAsync(actor, s, now, (key, icon, tone, text, count, link) =>
            {
                if (count > 0)
                {
                    alerts.Add(new DashboardAlertDto(key, icon, tone, text, count, link));
                }
            }, ct);
        }

        return alerts;
    }

    /// <summary>
    /// The updater's outcome, the update on offer, and the tills running behind the store:
    /// all of them are things the person with the settings is the only one to act on.
    /// </summary>
    private async Task UpdateAlertsAsync(
        Actor actor, Domain.Store.StoreSettings s, DateTime now,
        Action<string, string, string, string, int, string> add, CancellationToken ct)
    {
        // A failed or rolled back update is only reported within seven days of LastUpdateAtUtc;
        // after that the alert drops off.
        if (s.LastUpdateOutcome is "failed" or "rolled_back" &&
            s.LastUpdateAtUtc is { } at && now - at < TimeSpan.FromDays(7))
        {
            add("update_failed", "bi-exclamation-octagon", "danger",
                s.LastUpdateOutcome == "rolled_back"
                    ? $"The update to PriveLio {s.LastUpdateTo} was undone: {s.LastUpdateFrom} is running again"
                    : $"The update to PriveLio {s.LastUpdateTo} did not install", 1, "settings?section=system");
        }

        // Synchronous: the update service already holds the offer for this actor.
        var offer = updates.Status(actor);

        // Only an offer that is available, downloading or ready to install raises an alert.
        if (offer is { Available: { } upd, State: "available" or "downloading" or "ready" })
        {
            // A night install is not promised for a version that already failed here.
            var mission = s.LastUpdateTo == upd.Version && s.LastUpdateOutcome is "failed" or "rolled_back";

            // Night mode, an installable offer and a version that has not failed here give the
            // tonight notice. Otherwise only a critical or mandatory update is announced, and an
            // ordinary one raises nothing.
            if (s.UpdateMode == "night" && offer.CanInstall && !mission)
            {
                add("update_tonight", "bi-moon-stars", "info",
                    $"PriveLio {upd.Version} installs by itself between {Licensing.UpdateWindow.Format(s.UpdateWindowStartMinutes)} " +
                    $"and {Licensing.UpdateWindow.Format(s.UpdateWindowEndMinutes)} once the shifts are closed", 1, "settings?section=system");
            }
            else if (upd.Critical || upd.Mandatory)
            {
                // Critical wins over mandatory: it is shown as a security update in the danger
                // tone.
                add("update_required", "bi-shield-exclamation", upd.Critical ? "danger" : "warning",
                    $"PriveLio {upd.Version} is a {(upd.Critical ? "security" : "required")} update: install it", 1, "settings?section=system");
            }
        }

        // Active terminals only; both the version and the certificate checks below count from this
        // one list.
        var tills = await db.Devices.AsNoTracking()
            .Where(d => d.Kind == Domain.Store.DeviceKind.Terminal
                && d.Status == Domain.Store.DeviceStatus.Active)
            .Select(d => new { d.AppVersion, d.CertificateFingerprint })
            .ToListAsync(ct);

        // Tills running an older build than this one; a till whose version cannot be read
        // is not counted.
        if (Contracts.Releases.ReleaseVersion.TryParse(Licensing.UpdateOptions.BuildVersion, out var store))
        {
            // Compared as parsed release versions rather than as text. When the store's own build
            // version cannot be parsed, no till count is made at all.
            var behind = tills.Count(d => Contracts.Releases.ReleaseVersion.TryParse(d.AppVersion, out var till) && till < store);

            // Called even when no till is behind; the callback drops a count of zero.
            add("tills_outdated", "bi-pc-display", "warning",
                behind == 1 ? "1 till runs an older PriveLio than the store PC" : $"{behind} tills run an older PriveLio than the store PC",
                behind, "staff");
        }

        // When there are no certificates, or no current one, every certificate alert is skipped.
        var certificates = lan.Certificates;

        if (certificates?.Current is { } current)
        {
            // A till that does not hold the store's current certificate has been missed by the
            // change-over and must be paired again.
            var missed = tills.Count(d => Identity.TerminalService.CertificateState(d.CertificateFingerprint, certificates) == "missed");

            add("tills_missed_certificate", "bi-shield-x", "danger",
                missed == 1 ? "1 till must be paired again: the store PC's certificate changed while it was away" : $"{missed} tills must be paired again: the store PC's certificate changed while they were away",
                missed, "staff");

            // A change announced but not yet in force: tills that have not fetched the new
            // certificate yet.
            if (certificates is { Next: not null, SwitchAtUtc: { } switchAt })
            {
                // Counts tills whose certificate state is not_yet while a switch is scheduled.
                var notyet = tills.Count(d => Identity.TerminalService.CertificateState(d.CertificateFingerprint, certificates) == "not_yet");
                // The switch time is shown in the Karachi time zone, not in UTC.
                var switchLocal = TimeZoneInfo.ConvertTimeFromUtc(switchAt, SystemClock.Karachi);

                add("lan_certificate_switch", "bi-arrow-repeat", "info",
                    notyet == 1 ? $"The tills' certificate changes by {switchLocal:dd-MM-yyyy HH:mm}: 1 till has not fetched the new one yet" : $"The tills' certificate changes by {switchLocal:dd-MM-yyyy HH:mm}: {notyet} tills have not fetched the new one yet",
                    notyet, "staff");
            }
            else if (current.NotAfterUtc - now < TimeSpan.FromDays(60))
            {
                // Reached only when no switch is scheduled; it warns once the current certificate
                // has less than 60 days left.
                add("lan_certificate_expiring", "bi-shield-lock", "warning",
                    $"The tills' certificate expires on {current.NotAfterUtc:dd-MM-yyyy}: choose Rotate now on Staff & counters",
                    1, "staff");
            }
        }
    }

    private async Task<IReadOnlyList<DashboardTenderDto>> TendersAsync(
        Actor actor, DateOnly today, CancellationToken ct)
    {
        // Payments taken today on posted sales, less what was refunded the same way.
        var paid = await db.SalePayments.AsNoTracking()
            .Join(db.Sales.AsNoTracking(), p => p.SaleId, s => s.Id,
                (p, s) => new { s.TenantId, s.BusinessDate, s.Status, p.Tender, p.Amount })
            .Where(p => p.Status == Domain.Sales.DocumentStatus.Posted
                && p.TenantId == actor.TenantId && p.BusinessDate == today)
            .Select(p => new { p.Tender, p.Amount })
            .ToListAsync(ct);

        // Refunds come through as negative amounts under the tender they were paid back in, so
        // they can be summed together with the payments.
        var refunded = await db.SaleReturns.AsNoTracking()
            .Where(r => r.TenantId == actor.TenantId && r.BusinessDate == today)
            .Select(r => new { Tender = r.RefundTender, Amount = -r.Total })
            .ToListAsync(ct);

        // Grouped per tender, sorted by tender and cast to the contract's tender type. Cash paid
        // 12,000 with 2,000 refunded shows 10,000, while a card total of 500 with 500 refunded
        // nets to 0 and is left out.
        return paid.Select(p => new { p.Tender, p.Amount })
            .Concat(refunded)
            .GroupBy(p => p.Tender)
            .OrderBy(g => g.Key)
            .Select(g => new DashboardTenderDto((TenderDto)g.Key, g.Sum(p => p.Amount)))
            .Where(t => t.Amount != 0)
            .ToList();
    }

    // Posted sales from the earlier of the month's first and the series' first day up to
    // today, their lines, and the returns made in the same days. A sale made and returned
    // on the same day counts in both.
    private async Task<(DashboardDayDto? Today, DashboardDayDto? Yesterday,
        DashboardPeriodDto? Month, IReadOnlyList<DashboardPointDto>? Series,
        IReadOnlyList<DashboardTitleDto>? Titles)>
        SalesAsync(Actor actor, DateOnly today, CancellationToken ct)
    {
        // The window starts at the earlier of the month's first day and 29 days before today. On
        // the 10th the series reaches back into the previous month; on the 31st of a 31-day month
        // the 1st is the earlier of the two.
        var monthStart = new DateOnly(today.Year, today.Month, 1);
        var seriesStart = today.AddDays(-29);
        var from = seriesStart < monthStart ? seriesStart : monthStart;

        // Not run here: the query is reused below for the bill dates and for the line join, so the
        // filter is applied in SQL each time.
        var sales = db.Sales.AsNoTracking()
            .Where(s => s.Status == Domain.Sales.DocumentStatus.Posted
                && s.TenantId == actor.TenantId
                && s.BusinessDate >= from
                && s.BusinessDate <= today);

        // Bills made on each day: the count behind the average.
        var bills = await sales
            .Select(s => s.BusinessDate)
            .ToListAsync(ct);

        // Each line carries its sale's business date and what has been returned from it, for the
        // top titles further down.
        var lines = await db.SaleLines.AsNoTracking()
            .Join(sales, l => l.SaleId, s => s.Id, (l, s) => new
            {
                s.BusinessDate, l.ProductId, l.Description, l.Net, l.Cost, l.BaseQty,
                l.ReturnedNet, l.ReturnedBaseQty,
            })
            .ToListAsync(ct);

        // Returns are picked by their own business date, not by the date of the sale they came
        // from.
        var returns = await db.SaleReturns.AsNoTracking()
            .Where(r => r.TenantId == actor.TenantId
                && r.BusinessDate >= from
                && r.BusinessDate <= today)
            .Select(r => new { r.BusinessDate, r.NetTotal, r.CostTotal })
            .ToListAsync(ct);

        // Cost of sales behind what is shown: the correction a supplier sent out after
        // a day closed, counted back on the day the sale was made (AnalysisService).
        var laterCharges = await AnalysisService.LaterChargesToCostOfSalesAsync(
            db, actor.TenantId, from, today, ct);

        (decimal Sold, decimal Returned, decimal Net, decimal Profit, int Bills) Figures(
            DateOnly first, DateOnly last)
        {
            // Sold is the net of the lines in the range; returns are taken off separately below.
            var sold = lines.Where(l => l.BusinessDate >= first && l.BusinessDate <= last).Sum(l => l.Net);
            // Later charges are keyed by the sale day and add to the cost of that range.
            var cost = lines.Where(l => l.BusinessDate >= first && l.BusinessDate <= last).Sum(l => l.Cost)
                     + laterCharges.Where(x => x.Key >= first && x.Key <= last).Sum(x => x.Value);
            var taken = returns.Where(r => r.BusinessDate >= first && r.BusinessDate <= last).ToList();
            var returned = taken.Sum(r => r.NetTotal);
            // Profit is sales less returns, less cost net of returned cost. Sold 10,000, cost
            // 7,000, a later charge of 200 and a return of 1,000 costing 700 give 10,000 - 1,000 -
            // (7,200 - 700) = 2,500.
            var profit = sold - returned - (cost - taken.Sum(r => r.CostTotal));

            return (sold, returned, sold - returned, profit,
                bills.Count(b => b >= first && b <= last));
        }

        DashboardDayDto Day(DateOnly d)
        {
            // The average bill is gross sales over the bills of the day, before returns: 10,000
            // over 8 bills gives 1,250. A day with no bills has no average.
            var f = Figures(d, d);
            return new DashboardDayDto(d, f.Net, f.Bills,
                f.Bills == 0 ? null : Money.Round(f.Sold / f.Bills), f.Returned, f.Profit);
        }

        // Month to date, from the 1st up to today.
        var m = Figures(monthStart, today);

        // Thirty points from seriesStart through today; a day with no sales still gets a point,
        // with zeros.
        var series = Enumerable.Range(0, 30).Select(i => seriesStart.AddDays(i))
            .Select(d => { var f = Figures(d, d); return new DashboardPointDto(d, f.Net, f.Profit); })
            .ToList();

        // Most sold in the month by value, net of what came back.
        var titles = lines.Where(l => l.BusinessDate >= monthStart)
            .GroupBy(l => l.ProductId)
            .Select(g => new DashboardTitleDto(g.Key, g.First().Description,
                g.Sum(l => l.BaseQty - l.ReturnedBaseQty),
                g.Sum(l => l.Net - l.ReturnedNet)))
            .Where(t => t.Revenue > 0)
            .OrderByDescending(t => t.Revenue)
            .ThenBy(t => t.Title, StringComparer.CurrentCulture)
            .Take(5)
            .ToList();

        // Yesterday uses the same figures as today, one day earlier.
        return (Day(today), Day(today.AddDays(-1)),
            new DashboardPeriodDto(monthStart, today, m.Net, m.Bills, m.Profit), series, titles);
    }
}
