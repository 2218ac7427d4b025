/*
 * Serves the settings change history: the tenant's audit entries whose action belongs to a known
 * settings section, newest first and paged, each with who made the change and the field changes.
 * The static Sections table is the single source. SectionOf and AllActions are derived from it
 * once, and ListAsync uses them both to filter the query and to label each row. Alongside the page
 * it returns, per section, how many changes exist in the whole tenant, so the section list shows
 * only sections that have any.
 */
using PriveLio.Contracts.V1;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Operations;

/// <summary>The settings ledger page — every settings change in the shop, newest first, filterable by section.</summary>
public sealed class SettingsHistoryService
{
    private readonly IStoreDb _db;
    public SettingsHistoryService(IStoreDb db) => _db = db;

    /// <summary>
    /// The settings sections, in the order the Settings screen lists them. Each maps to the audit
    /// actions that change it — keep in sync with what the writers record.
    /// </summary>
    public static readonly IReadOnlyList<(string Key, string Label, string[] Actions)> Sections =
    [
        ("business", "Business",        ["settings.business", "settings.business_day", "settings.documents", "settings.opening_hours"]),
        ("preset",   "Business type",   ["settings.preset"]),
        ("products", "Products",        ["settings.barcodes", "settings.item_defaults", "settings.expiry", "settings.quick_add", "settings.tax_prices"]),
        ("buying",   "Stock & buying",  ["settings.buying", "settings.purchase_numbers", "settings.transfers"]),
        ("fbr",      "FBR POS",         ["fiscal.fbr_pos", "fiscal.profile"]),
        ("payments", "Payments",        ["settings.payments", "settings.khata", "settings.statements", "settings.payment_gateways",
                                         "settings.late_charges", "customer_group.add", "customer_group.update"]),
        ("money-accounts", "Bank & wallet accounts", ["money_account.add", "money_account.update",
                                                      "money_account.opening", "money_account.opening_adjust"]),
        ("sales",    "Sales",           ["settings.sales", "settings.walk_in", "settings.price_mode", "settings.held_bills", "settings.bill_numbers"]),
        ("cash",     "Cash & shifts",   ["settings.cash", "expense_category.add", "expense_category.update"]),
        ("receipts", "Counter & receipts", ["settings.receipt"]),
        ("labels",   "Barcode labels",  ["settings.labels"]),
        ("scales",   "Scales",          ["settings.scale_labels", "settings.billing_scale", "settings.billing_scale_keys",
                                         "billing_scale.record_map", "billing_scale.record_dismiss"]),
        ("security", "Sign-in & passwords", ["settings.security", "settings.sign_in"]),
        ("pc-access", "PCs & sign-in",   ["settings.pc_access", "terminal.pin_sign_in"]),
        ("roles",    "Roles",           ["role.discount_limit", "role.wholesale"]),
        ("alerts",   "Notifications",   ["settings.alerts", "settings.sms_reminders"]),
        ("backups",  "Backups",         ["settings.backups", "backup.password_set"]),
        ("sync",     "Cloud sync",      ["settings.sync", "cloud.pair", "cloud.unpair", "cloud.handover", "cloud.events_retry", "settings.inheritance"]),
        ("system",   "System & updates", ["settings.crash_reports", "system.update_settings"]),
        ("appearance", "Appearance",    ["settings.display"]),
    ];

    /// <summary>
    /// Reverse lookup from an action to its section. ToDictionary throws on a repeated key, so an
    /// action listed under two sections makes the type fail to initialise.
    /// </summary>
    private static readonly Dictionary<string, (string Key, string Label)> SectionOf =
        Sections.SelectMany(s => s.Actions.Select(a => (Action: a, s.Key, s.Label)))
            .ToDictionary(x => x.Action, x => (x.Key, x.Label));

    private static readonly string[] AllActions = [.. SectionOf.Keys];

    public async Task<SettingsHistoryDto> ListAsync(Actor actor, string? section, int page, int pageSize, CancellationToken ct)
    {
        // No section means all settings actions. An unknown key makes FirstOrDefault return a
        // default tuple whose Actions is null, so the filter is empty and the page has no rows.
        var actions = section is null
            ? AllActions
            : Sections.FirstOrDefault(s => s.Key == section).Actions ?? [];

        // Rebuilt for the count and for the page, so both apply the same tenant and action filter.
        IQueryable<PriveLio.Domain.Operations.AuditEntry> Q() =>
            _db.AuditEntries.Where(a => a.TenantId == actor.TenantId && actions.Contains(a.Action));

        var total = await Q().CountAsync(ct);
        // Id breaks ties between entries with the same timestamp, so pages don't overlap. Page is
        // 1-based, so page 3 with a size of 20 skips 40 rows.
        var rows = await Q().OrderByDescending(a => a.AtUtc).ThenByDescending(a => a.Id)
            .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);

        // Names for whoever made each change.
        var names = await _db.Staff.Where(s => s.TenantId == actor.TenantId)
            .ToDictionaryAsync(s => s.Id, s => s.DisplayName, ct);

        var items = rows.Select(a =>
        {
            (string Key, string Label) = SectionOf[a.Action];
            // An empty id reads as the cloud and a missing id as the app itself. An id with no
            // staff row left in the tenant reads as a former staff member.
            var who = a.StaffId is null || a.StaffId == Guid.Empty
                ? (a.StaffId == Guid.Empty ? "PriveLio Cloud" : "PriveLio")
                : names.GetValueOrDefault(a.StaffId.Value, "Former staff member");
            return new SettingsChangeDto(a.Id, a.AtUtc, Key, Label, a.Action, AuditLogService.Label(a.Action),
                who, a.Reason, AuditLogService.Changes(a.OldValuesJson, a.NewValuesJson));
        }).ToList();

        // How many changes each section has — for the section list, so it shows where the news is.
        var perSection = await _db.AuditEntries.Where(a => a.TenantId == actor.TenantId && AllActions.Contains(a.Action))
            .GroupBy(a => a.Action).Select(g => new { g.Key, Count = g.Count() }).ToListAsync(ct);
        // Folds per-action counts into their section, e.g. settings.sales with 3 and
        // settings.walk_in with 2 give sales 5.
        var counts = perSection.GroupBy(c => SectionOf[c.Key].Item1)
            .ToDictionary(g => g.Key, g => g.Sum(c => c.Count));
        // Keeps the Sections order and drops sections with no changes.
        var sections = Sections.Where(s => counts.ContainsKey(s.Key))
            .Select(s => new SettingsSectionOptionDto(s.Key, s.Label, counts[s.Key])).ToList();

        return new SettingsHistoryDto(items, page, pageSize, total, sections);
    }
}
