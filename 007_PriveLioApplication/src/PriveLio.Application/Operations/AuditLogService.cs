/*
 * Reads the store's audit rows back out for the actor's own tenant; nothing here writes. Each of
 * the three query methods (ListAsync, LatestAsync, ActionsAsync) checks the "audit.view"
 * permission before it runs any query, then loads the tenant's staff names so ToDto can put a name
 * on each row. ToDto gives every row a readable label and a list of field changes. The label comes
 * from the Labels table or, failing that, from Words(). The changes come from Changes(), which
 * parses the stored old and new JSON through Fields() and Text(). Label, Changes and Words are
 * static and need no database, so they can be called on their own.
 */
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Operations;
using Microsoft.EntityFrameworkCore;

using System.Text;
using System.Text.Json;

namespace PriveLio.Application.Operations;

/// <summary>What happened with this store's PC, and who did it.</summary>
/// Every service writes a row when something changes. This reads those rows: the
/// action, who did it, and the fields it changed.
///
/// It reads, so it writes nothing. Reading needs the "audit.view" permission.
public sealed class AuditLogService
{
    /// <summary>
    /// Every read below goes through AsNoTracking, so none of the rows loaded are tracked for
    /// saving.
    /// </summary>
    private readonly IStoreDb Db;
    public AuditLogService(IStoreDb db) => Db = db;

    /// What a code looks like to the person reading the list. Anything with no label
    /// here still reads — Words() spells the code out.
    private static readonly Dictionary<string, string> Labels = new(StringComparer.Ordinal)
    {
        ["store.setup"] = "Store set up",
        ["product.create"] = "Item added", ["product.update"] = "Item edited",
        ["price_list.create"] = "Price list added", ["price_list.update"] = "Price list changed",
        ["quantity_break.save"] = "Quantity prices changed",
        ["customer.contract_prices"] = "Contract prices changed",
        ["promotion.create"] = "Promotion added", ["promotion.update"] = "Promotion changed",
        ["promotion.end"] = "Promotion ended",
        ["fiscal.profile"] = "Fiscal test mode changed",
        ["fiscal.fbr_pos"] = "FBR POS settings changed",
        ["fiscal.send_now"] = "Invoice sent to FBR now", ["fiscal.resolve"] = "FBR outcome recorded",
        ["fiscal.retry"] = "Invoice put back for FBR",
        ["staff.create"] = "Staff member added", ["staff.update"] = "Staff member changed",
        ["staff.password_reset"] = "Password reset",
        ["staff.password_change"] = "Own password changed",
        ["staff.password_change_refused"] = "Own password change refused",
        ["counter.add"] = "Counter added", ["counter.update"] = "Counter changed",
        ["terminal.enroll"] = "Till on another PC paired", ["terminal.revoke"] = "Till on another PC removed",
        ["import.start"] = "Import started",
        ["system.update_install"] = "PriveLio update installed",
        ["period.close"] = "Books closed through a date",
        ["period.reopen"] = "Books reopened",
        ["print.reprint"] = "Receipt printed again",
        ["shift.open"] = "Shift opened", ["shift.close"] = "Shift closed",
        ["sale.void"] = "Bill voided", ["purchase.void"] = "Supplier bill voided",
        ["stock_adjustment.void"] = "Stock adjustment voided", ["expense.void"] = "Expense voided",
        ["draft.delete"] = "Draft deleted",
        ["customer.create"] = "Customer added", ["customer.update"] = "Customer changed",
        ["supplier.create"] = "Supplier added", ["supplier.update"] = "Supplier changed",
        ["settings.receipt"] = "Receipt settings changed", ["settings.business"] = "Business profile changed",
        ["settings.security"] = "Sign-out after inactivity changed",
        ["cloud.pair"] = "Paired with PriveLio Cloud", ["cloud.handover"] = "Store PC handed over",
        ["cloud.catalog_published"] = "Catalogue sent to PriveLio Cloud",
        ["cloud_change.applied"] = "Change from PriveLio Cloud applied",
        ["cloud_change.conflict"] = "Change from PriveLio Cloud held as a conflict",
        ["cloud_change.rejected"] = "Change from PriveLio Cloud refused",
        ["cloud_change.resolved_cloud"] = "Conflict settled: PriveLio Cloud's change used",
        ["cloud_change.resolved_local"] = "Conflict settled: this PC's version kept",
        ["cloud_change.waiting"] = "Change from PriveLio Cloud waiting",
        ["branch_transfer.dispatch"] = "Goods sent to another branch",
        ["branch_transfer.receive"] = "Goods from another branch counted in",
        ["order.create"] = "Customer order taken", ["order.cancel"] = "Customer order cancelled",
        ["purchase_order.close"] = "Purchase order closed",
        ["stock_count.create"] = "Stock count started", ["stock_count.cancel"] = "Stock count cancelled",
        ["supplier_return.window_override"] = "Supplier return past its window",
        ["location.create"] = "Stock place added",
        ["backup.password_set"] = "Backup password set",
        ["settings.preset"] = "Business type changed", ["settings.payments"] = "Ways of paying changed",
        ["settings.sales"] = "Discount limit changed", ["settings.walk_in"] = "Walk-in customers changed",
        ["settings.inheritance"] = "Shared section made this branch's own",
        ["settings.price_mode"] = "Retail and wholesale changed",
        ["settings.held_bills"] = "Held bills changed", ["settings.bill_numbers"] = "Bill numbers changed",
        ["settings.cash"] = "Cash & shifts changed", ["settings.alerts"] = "Notifications changed",
        ["settings.khata"] = "Khata rules changed",
        ["settings.statements"] = "Statements changed",
        ["settings.late_charges"] = "Late payment charges changed",
        ["settings.sms_reminders"] = "SMS reminders changed",
        ["settings.sms_test"] = "Test SMS sent",
        ["settings.sms_balance"] = "SMS balance checked",
        ["customer_group.add"] = "Customer group added", ["customer_group.update"] = "Customer group changed",
        ["late_charge.post"] = "Late payment charge posted", ["late_charge.void"] = "Late payment charge voided",
        ["sms.reminder_queued"] = "SMS reminder asked for", ["sms.reminder_sent"] = "SMS reminder sent",
        ["sms.reminder_failed"] = "SMS reminder not sent",
        ["settings.payment_gateways"] = "Online payment gateway changed",
        ["settings.labels"] = "Label layouts changed",
        ["settings.scale_labels"] = "Scale label layouts changed",
        ["settings.billing_scale"] = "Billing scale added or changed",
        ["settings.billing_scale_keys"] = "Billing scale keys changed",
        ["billing_scale.record_map"] = "Scale record mapped to an item",
        ["billing_scale.record_dismiss"] = "Scale record set aside (not posted)",
        ["settings.barcodes"] = "Barcode rules changed",
        ["settings.item_defaults"] = "New items' values changed",
        ["settings.expiry"] = "Expiry rule changed",
        ["settings.buying"] = "Suppliers and purchases changed",
        ["settings.purchase_numbers"] = "Purchase numbers changed",
        ["settings.transfers"] = "Transfers between branches changed",
        ["settings.business_day"] = "Business day changed",
        ["settings.documents"] = "Printed documents changed",
        ["settings.opening_hours"] = "Opening hours changed",
        ["settings.crash_reports"] = "Crash reports setting changed",
        ["system.update_settings"] = "How updates install changed",
        ["role.discount_limit"] = "A role's discount limit changed",
        ["role.wholesale"] = "Cashiers' wholesale switch changed",
        ["money_account.add"] = "Bank or wallet account added",
        ["money_account.update"] = "Bank or wallet account changed",
        ["money_account.opening"] = "Bank or wallet opening balance",
        ["money_account.opening_adjust"] = "Bank or wallet opening balance adjusted",
        ["expense_category.add"] = "Expense category added", ["expense_category.update"] = "Expense category changed",
        ["terminal.pin_sign_in"] = "PIN sign-in on a PC changed",
        ["settings.sign_in"] = "Sign-in and password rules changed",
        ["settings.pc_access"] = "Who signs in on which PC changed",
        ["settings.backups"] = "Backup schedule changed", ["settings.sync"] = "Sync paused or resumed",
        ["settings.display"] = "Item names on screens changed",
        ["cloud.unpair"] = "Unpaired from PriveLio Cloud",
        ["cloud.events_retry"] = "Refused records sent to PriveLio Cloud again",
        ["staff.password_expired_change"] = "Expired password changed at sign-in",
        ["owner_cash.post"] = "Owner's own cash recorded", ["owner_cash.void"] = "Owner's own cash voided",
        ["role.owner_cash"] = "Managers' owner's cash changed",
        ["stock_adjustment.opening_correction"] = "Opening stock corrected",
        ["supplier_return.void"] = "Supplier return voided",
        ["purchase.change_supplier"] = "Supplier bill moved to another supplier",
    };

    /// The label an action shows; a code with no label is spelled out by Words().
    public static string Label(string action) => Labels.TryGetValue(action, out var label) ? label : Words(action);

    /// A page of entries, filtered by action, record type, staff member and dates.
    public async Task<AuditLogDto> ListAsync(Actor actor, AuditQuery f, CancellationToken ct)
    {
        // This check comes first, so a caller without the permission gets no count or rows at all.
        actor.Require("audit.view");
        // This only runs when both dates are given; equal dates pass and mean a single day. The
        // error is keyed "to" so that field is the one marked.
        if (f.From is { } from && f.To is { } to && to < from)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["to"] = "The end date is before the start date." });

        // Out-of-range paging is pulled into range instead of refused: a size of 0 becomes 1, 500
        // becomes 200, and a page of 0 or less becomes 1. A page past the end is not clamped and
        // just returns no rows, while the total is still counted.
        var size = Math.Clamp(f.PageSize, 1, 200);
        var page = Math.Max(1, f.Page);

        // The tenant filter is always applied first; every filter after it narrows the query
        // further, so all given filters must hold together.
        var q = Db.AuditEntries.AsNoTracking().Where(a => a.TenantId == actor.TenantId);
        // A blank or whitespace-only value means no filter. The trimmed copy is held in a local so
        // the query compares against that value.
        if (!string.IsNullOrWhiteSpace(f.Action)) { var action = f.Action.Trim(); q = q.Where(a => a.Action == action); }
        if (!string.IsNullOrWhiteSpace(f.EntityType)) { var type = f.EntityType.Trim(); q = q.Where(a => a.EntityType == type); }
        if (f.StaffId is { } staffId) q = q.Where(a => a.StaffId == staffId);
        // Dates are taken as whole local days. From is inclusive from that day's start, turned
        // into UTC by StartOfDayUtc. To uses the start of the following day as an exclusive bound,
        // so all of the To day is included, up to its last tick.
        if (f.From is { } f1) { var start = StartOfDayUtc(f1); q = q.Where(a => a.AtUtc >= start); }
        if (f.To is { } f2) { var end = StartOfDayUtc(f2.AddDays(1)); q = q.Where(a => a.AtUtc < end); }

        // The count runs on the filtered query before Skip/Take, so the total covers every
        // matching row, not just this page.
        var total = await q.CountAsync(ct);
        // Id breaks ties between rows with the same time, so paging stays stable and no row is
        // skipped or repeated across pages. For example, page 3 with size 50 skips 100 rows.
        var rows = await q.OrderByDescending(a => a.AtUtc).ThenByDescending(a => a.Id)
            .Skip((page - 1) * size).Take(size).ToListAsync(ct);
        // The names are loaded once per call and used both for the rows on this page and for the
        // staff picker below.
        var names = await NamesAsync(actor, ct);

        // Who to choose from: everyone named on a row who is still on the staff list.
        var actors = await Db.AuditEntries.AsNoTracking()
            .Where(a => a.TenantId == actor.TenantId && a.StaffId != null)
            .Select(a => a.StaffId!.Value).Distinct().ToListAsync(ct);
        // The picker draws on every row of the tenant, ignoring the current filters. Ids with no
        // entry in names are dropped, so anyone not on the staff list can't be picked. The list is
        // sorted by display name.
        var staff = actors.Where(names.ContainsKey)
            .Select(id => new StaffOptionDto(id, names[id]))
            .OrderBy(s => s.Name).ToList();
        // The clamped page and size are returned, so the caller sees the values that were actually
        // used.
        return new AuditLogDto(rows.Select(a => ToDto(a, names)).ToList(), page, size, total, staff);
    }

    /// The newest rows, newest first, at most 50.
    public async Task<IReadOnlyList<AuditEntryDto>> LatestAsync(Actor actor, int take, CancellationToken ct)
    {
        // The take value is clamped the same way as the page size but with a cap of 50; zero or a
        // negative value gives one row.
        actor.Require("audit.view");
        var rows = await Db.AuditEntries.AsNoTracking()
            .Where(a => a.TenantId == actor.TenantId)
            .OrderByDescending(a => a.AtUtc).ThenByDescending(a => a.Id)
            .Take(Math.Clamp(take, 1, 50)).ToListAsync(ct);
        var names = await NamesAsync(actor, ct);
        return rows.Select(a => ToDto(a, names)).ToList();
    }

    /// The actions present in the log, with how often each was written, for the filter.
    public async Task<IReadOnlyList<AuditActionDto>> ActionsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("audit.view");
        // Rows are grouped by the action and entity-type pair. The same action written against two
        // record types therefore yields two entries, each with its own count.
        var actions = await Db.AuditEntries.AsNoTracking()
            .Where(a => a.TenantId == actor.TenantId)
            .GroupBy(a => new { a.Action, a.EntityType })
            .Select(g => new { g.Key.Action, g.Key.EntityType, Count = g.Count() })
            .ToListAsync(ct);
        // Labels come from the in-memory table, not the database, so sorting happens after
        // loading, in the current culture's order.
        return actions
            .Select(g => new AuditActionDto(g.Action, Label(g.Action), g.EntityType, g.Count))
            .OrderBy(a => a.Label, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// This holds every staff member of the tenant, keyed by id. A row whose staff id isn't here is
    /// shown by ToDto as "Former staff member".
    /// </summary>
    private async Task<Dictionary<Guid, string>> NamesAsync(Actor actor, CancellationToken ct) =>
        await Db.Staff.AsNoTracking().Where(s => s.TenantId == actor.TenantId)
            .ToDictionaryAsync(s => s.Id, s => s.DisplayName, ct);

    /// <summary>
    /// Both the raw JSON and the parsed change list are passed on, so a caller can show either one.
    /// </summary>
    private static AuditEntryDto ToDto(AuditEntry a, IReadOnlyDictionary<Guid, string> names)
    {
        // No staff is the app itself; the all-zero staff is the cloud.
        var who = a.StaffId is null ? "PriveLio"
            : a.StaffId == Guid.Empty ? "PriveLio Cloud"
            : names.GetValueOrDefault(a.StaffId.Value, "Former staff member");
        // Label() and Changes() run once per row, so an action code with no label still shows a
        // readable name.
        return new AuditEntryDto(a.Id, a.AtUtc, a.Action, Label(a.Action), a.EntityType, a.EntityId, a.StaffId, who,
            a.Reason, a.OldValuesJson, a.NewValuesJson, Changes(a.OldValuesJson, a.NewValuesJson));
    }

    /// What an entry shows as changes — a row of old and new per field. Unchanged
    /// fields are skipped. Where there are no old values at all, the old side is null;
    /// where a field is missing on one side only, that side reads as empty.
    public static IReadOnlyList<AuditChangeDto> Changes(string? oldJson, string? newJson)
    {
        // Fields gives null for missing or blank JSON but an empty map for "{}". That is how "no
        // old values at all" (the old side shown as null) is told apart from "no fields".
        var olds = Fields(oldJson);
        var news = Fields(newJson);
        // With neither side present there is nothing to compare, so the list is empty.
        if (olds is null && news is null) return [];

        var changes = new List<AuditChangeDto>();
        // The first pass walks the new fields in their stored order; the second pass adds fields
        // that exist only on the old side. For example, old {"name":"Tea","price":50} and new
        // {"name":"Tea","price":60,"sku":"T1"} give Price 50→60 and Sku ""→T1, while Name is
        // skipped.
        foreach (var (name, value) in news ?? new Dictionary<string, string>())
        {
            string? was = null;
            if (olds is not null && olds.TryGetValue(name, out var old))
            {
                // The comparison is on the text form, so the number 50 and the string "50" count
                // as the same value and are skipped.
                if (old == value) continue;   // unchanged field
                was = old;
            }
            changes.Add(new AuditChangeDto(Words(name), olds is null ? null : was ?? string.Empty, value));
        }
        // Here a field missing from the new side shows an empty string as its new value. When
        // there are no new values at all, the new side is null instead.
        foreach (var (name, old) in olds ?? new Dictionary<string, string>())
            if (news is null || !news.ContainsKey(name))
                changes.Add(new AuditChangeDto(Words(name), old, news is null ? null : string.Empty));
        return changes;
    }

    private static Dictionary<string, string>? Fields(string? json)
    {
        // Blank JSON is treated the same as no JSON.
        if (string.IsNullOrWhiteSpace(json)) return null;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            // A root that isn't an object, such as a bare string, number or array, is kept as one
            // field named "value". It is shown as "Value" and still compared against the other
            // side.
            if (doc.RootElement.ValueKind != JsonValueKind.Object) { fields["value"] = Text(doc.RootElement); return fields; }
            // If a property name appears twice, the indexer keeps the later value rather than
            // throwing.
            foreach (var p in doc.RootElement.EnumerateObject()) fields[p.Name] = Text(p.Value);
            return fields;
        }
        catch (JsonException)
        {
            // Not JSON: show the text as written.
            return new Dictionary<string, string> { ["value"] = json };
        }
    }

    /// <summary>
    /// Strings come out as written and null as empty; true and false become Yes and No. Arrays go
    /// through List(), while numbers and nested objects show their raw JSON text.
    /// </summary>
    private static string Text(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.String => e.GetString() ?? string.Empty,
        JsonValueKind.Null or JsonValueKind.Undefined => string.Empty,
        JsonValueKind.True => "Yes",
        JsonValueKind.False => "No",
        JsonValueKind.Array => List(e),
        _ => e.GetRawText()
    };

    /// A list of plain values reads across, comma-separated; a list holding objects or
    /// lists is shown by its count.
    private static string List(JsonElement array)
    {
        // For example, [1,"a",true] reads "1, a, Yes"; [{"x":1},{"y":2}] reads "2 entries"; []
        // reads "none". A single object or list anywhere in the array makes the whole array show
        // as a count.
        var items = array.EnumerateArray().ToList();
        if (items.Count == 0) return "none";
        return items.All(i => i.ValueKind != JsonValueKind.Array && i.ValueKind != JsonValueKind.Object)
            ? string.Join(", ", items.Select(Text))
            : items.Count == 1 ? "1 entry" : $"{items.Count} entries";
    }

    /// Code to words: "role.discount_limit" reads as "Role discount limit", "customer_group"
    /// as "Customer group", "settings.held_bills" as "Settings held bills" — the separators
    /// become spaces, a capital inside a word starts a new lower-case word, and the first
    /// letter comes up. An empty code reads as empty.
    public static string Words(string? code)
    {
        // A code that is only whitespace also reads as empty.
        if (string.IsNullOrWhiteSpace(code)) return string.Empty;
        // The extra capacity leaves room for the spaces added at word breaks.
        var sb = new StringBuilder(code.Length + 8);
        for (var i = 0; i < code.Length; i++)
        {
            var c = code[i];
            // Tracing "EntityType": 'E' is first, so it is raised; 'T' follows a lower-case 'y',
            // so it becomes " t", giving "Entity type". A capital after another capital starts no
            // new word, so "VATRate" stays "VATRate". A code that starts with a separator begins
            // with a space, and its first letter is left as it is.
            if (c is '-' or '.' or '_') sb.Append(' ');
            else if (char.IsUpper(c) && i > 0 && !char.IsUpper(code[i - 1])) sb.Append(' ').Append(char.ToLowerInvariant(c));
            else sb.Append(sb.Length == 0 ? char.ToUpperInvariant(c) : c);
        }
        // Each separator becomes one space, so two separators in a row give two spaces.
        return sb.ToString();
    }

    /// A calendar date answered as Karachi midnight in UTC.
    private static DateTime StartOfDayUtc(DateOnly date) =>
        DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeToUtc(date.ToDateTime(TimeOnly.MinValue),
            SystemClock.Karachi), DateTimeKind.Utc);
}
