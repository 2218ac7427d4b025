/*
 * Computes, lists, posts and voids late-payment charges on overdue khata sales. The rules come
 * from the single store settings row through SettingsOf, which both the preview and the post path
 * read. PlanAsync works out each chargeable bill and its amount from open items, the customer's
 * credit days and earlier posted charges. PreviewAsync shows that plan. PostAsync recomputes it
 * inside the write and accepts the picks only if each still matches; for each one it then writes a
 * charge row, a numbered journal, an audit record and an outbox event. VoidAsync reverses a
 * same-day charge's journal.
 */
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Sales;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Parties;

/// <summary>
/// Charges a fee on customer khata sales that were not paid on time, as one Dr Receivable /
/// Cr late-payment-income journal per bill, tagged with the charge. A charge can be voided on its
/// own business day only, by reversing its journal.
///
/// A bill may be charged again once the gap the owner sets has passed since it was last charged.
/// The command id dedupes a retry.
/// </summary>
public sealed class LatePaymentChargeService(IStoreDb db, UnitOfWork uow, CommandGuard guard,
    Numbering numbering, JournalPoster journal, Outbox outbox, Audit audit, IClock clock)
{
    /// <summary>
    /// Serves as the journal source type, the numbering series, the audit entity and the outbox
    /// source for a charge. ToDtosAsync and VoidAsync look journals up by this value, so changing
    /// it would hide existing charges' entries.
    /// </summary>
    public const string Source = "late_payment_charge";
    /// <summary>
    /// Source type of reversal journals only. It lets ToDtosAsync tell a charge's void entry apart
    /// from its original entry.
    /// </summary>
    public const string VoidSource = "late_payment_charge_void";
    /// <summary>
    /// Used both as the permission the actor must hold and as the command type the guard dedupes
    /// posts under.
    /// </summary>
    public const string CommandType = "khata.late_charges";
    public const string VoidCommandType = "khata.late_charge_void";

    /// <summary>The toggles plus the doc version the next save must carry.</summary>
    public async Task<LateChargeSettingsDto> SettingsAsync(Actor actor, CancellationToken ct)
    {
        // Reading needs either permission, so staff who may charge can see the rules; saving below
        // needs store.configure alone.
        actor.RequireAny("store.configure", CommandType);
        var store = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return SettingsOf(store);
    }

    /// <summary>
    /// Saves the late-payment charge rules: a fixed rupee amount a bill or a percent of what is
    /// overdue, charge only bills that have been overdue at least this many days, and charge the
    /// same bill again only once this many days have passed since, with an optional cap per bill.
    /// Each invalid field is rejected by name.
    ///
    /// Versioned: a save only writes if the document's version is unchanged, otherwise it asks the
    /// owner to reload, so two owners saving at once cannot silently overwrite each other.
    /// </summary>
    public async Task<LateChargeSettingsDto> SaveSettingsAsync(Actor actor, SaveLateChargeSettingsRequest r,
        CancellationToken ct)
    {
        actor.Require("store.configure");
        // Normalises the kind before checking it, so " Percent " is accepted and stored as
        // "percent".
        var kind = (r.Kind ?? string.Empty).Trim().ToLowerInvariant();
        var bad = new Dictionary<string, object>();
        if (!LateChargeSettingsDto.Kinds.Contains(kind))
            bad["kind"] = "Use fixed or percent.";
        // AfterDays and EveryDays are checked on their own; a request can fail on several fields
        // at once, and every bad field is reported together.
        if (r.AfterDays is < 1 or > 365)
            bad["afterDays"] = "Enter after how many days overdue a bill may be charged (1 to 365).";
        if (r.EveryDays is < 7 or > 365)
            bad["everyDays"] = "Enter how often a bill may be charged at most: once in "
                + "7 to 365 days "
                + "(30 is once a month).";
        // Rejects more than two decimals by comparing with the rounded value, for example 2.345
        // against its rounded form. A zero value passes here and is refused only when the charge
        // is being switched on.
        if (Money.Round(r.Value) != r.Value || r.Value < 0 || r.Value > 1_000_000m
            || (kind == "percent" && r.Value > 100))
            bad["value"] = kind == "percent"
                ? "Enter the percent (above 0, at most 100, with at most 2 decimals)."
                : "Enter the rupees a bill (above 0, with at most 2 decimals).";
        else if (r.On && r.Value == 0)
            bad["value"] = kind == "percent"
                ? "Enter the percent of what is overdue (above 0)."
                : "Enter the rupees a bill (above 0).";
        // A cap is optional; null means no cap, and when present it must be above 0 and at most
        // two decimals.
        if (r.CapPerBill is { } cap
            && (cap <= 0 || Money.Round(cap) != cap || cap > 1_000_000m))
            bad["capPerBill"] = "Enter the most a bill's charges may come to (above 0, at most 2 decimals), or leave it empty for no cap.";
        // All validation runs before any write, so a rejected save never touches the settings row.
        if (bad.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", bad);

        await uow.WriteAsync(async () =>
        {
            var store = await db.StoreSettings.SingleAsync(ct);
            // Optimistic check: the client sends the version it loaded, and any save in between
            // has bumped it, so the stale save is refused with both numbers attached.
            if (store.LateChargesVersion != r.ExpectedVersion)
                throw new ConflictException("concurrency.version_mismatch",
                    "These settings were changed by someone else. Reload and try again.",
                    new Dictionary<string, object> { ["expected"] = r.ExpectedVersion, ["current"] = store.LateChargesVersion });
            // Version is zeroed in both audit snapshots so the before/after diff shows only the
            // rule fields that changed, not the counter.
            var before = SettingsOf(store) with { Version = 0 };
            store.LateChargesOn = r.On;
            store.LateChargeAfterDays = r.AfterDays;
            store.LateChargeKind = kind;
            store.LateChargeValue = r.Value;
            store.LateChargeEveryDays = r.EveryDays;
            store.LateChargeCapPerBill = r.CapPerBill;
            // Bumped on every accepted save, even one that changes no field, so the next save must
            // carry the new number.
            store.LateChargesVersion++;
            audit.Record(actor, actor.TenantId, "settings.late_charges", "store_settings",
                store.TenantId, before, SettingsOf(store) with { Version = 0 });
            return true;
        }, ct);
        // Re-reads after the write so the caller gets the stored version to send with its next
        // save.
        return SettingsOf(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    /// <summary>
    /// Used by reads, the preview and the post path alike, so all three judge a stored document the
    /// same way.
    /// </summary>
    public static LateChargeSettingsDto SettingsOf(Domain.Store.StoreSettings s) =>
        // A malformed document falls back to the nearest safe value instead of failing on read.
        new(On: s.LateChargesOn && LateChargeSettingsDto.Kinds.Contains(s.LateChargeKind)
                && s.LateChargeValue > 0 && s.LateChargeAfterDays is >= 1 and <= 365
                && s.LateChargeEveryDays is >= 7 and <= 365,
            AfterDays: Math.Clamp(s.LateChargeAfterDays, 1, 365),
            Kind: LateChargeSettingsDto.Kinds.Contains(s.LateChargeKind) ? s.LateChargeKind : "percent",
            Value: s.LateChargeValue,
            EveryDays: Math.Clamp(s.LateChargeEveryDays, 7, 365),
            CapPerBill: s.LateChargeCapPerBill is { } c && c > 0 ? c : null,
            Version: s.LateChargesVersion);

    // ------------------------------------------------------------- PREVIEW

    /// <summary>
    /// The "late payment charges" list: every overdue bill chargeable today, grouped per customer,
    /// the customers owing the most first. A bill is a khata sale with an outstanding balance past
    /// its due date (sale date + the customer's credit days, else the shop's overdue days); it
    /// qualifies by how long it has been past that due date. A bill charged within the last
    /// review gap is left off.
    /// </summary>
    public async Task<LateChargePreviewDto> PreviewAsync(Actor actor, Guid? customerId, CancellationToken ct)
    {
        // When charges are off, the preview still returns the rules and today's date but no bills.
        actor.Require(CommandType);
        var store = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var rules = SettingsOf(store);
        // The business date from the clock, not the UTC date, decides how many days each bill is
        // overdue.
        var today = clock.BusinessDate(clock.UtcNow);
        var planned = rules.On ? await PlanAsync(actor.TenantId, customerId, store, today, ct)
            : [];
        // Every planned line of a customer carries the same owed total and credit days, so the
        // first line's values stand for the group.
        var customers = planned.GroupBy(p => p.Customer.Id).Select(g =>
        {
            var first = g.First();
            // Bills are ordered oldest first, with ties broken by bill number compared ordinally.
            var bills = g.Select(p => p.Line).OrderBy(l => l.BillDate).ThenBy(l => l.BillNumber, StringComparer.Ordinal).ToList();
            return new LateChargeCustomerDto(first.Customer.Id, first.Customer.Name, first.Customer.Code,
                first.Owes, first.CreditDays, first.CreditDaysFrom, bills, bills.Sum(b => b.Amount));
        })
            .OrderByDescending(c => c.Total).ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return new LateChargePreviewDto(today, rules, customers, customers.Sum(c => c.Bills.Count),
            customers.Sum(c => c.Total));
    }

    /// <summary>
    /// `PreviewAsync` and `PostAsync` share this one plan. A bill is planned when it is overdue at
    /// least the rule's days, was not charged within the review gap, and its charge (the rule's
    /// fixed amount or percent of what is overdue, cut to what is left of the per-bill cap) is above 0.
    /// </summary>
    private async Task<List<Planned>> PlanAsync(Guid tenantId, Guid? customerId, Domain.Store.StoreSettings s,
        DateOnly today, CancellationToken ct)
    {
        // Re-derives the rules from the document passed in, so PostAsync, which loads the settings
        // inside its write, plans against that same read.
        var rules = SettingsOf(s);
        var shopDays = ShopSettingsService.KhataOf(s).OverdueDays;
        // Every khata sale with an outstanding balance.
        var all = await OpenItems.AllChargesAsync(db, tenantId, PartyType.Customer, customerId, ct);
        var ledger = all.Where(c => c.SourceType == "sale" && c.Due > 0).ToList();
        // No open sales means nothing to plan and skips the customer and charge queries.
        if (ledger.Count == 0) return [];
        var partyIds = ledger.Select(c => c.PartyId).Distinct().ToList();
        var customers = await db.Customers.AsNoTracking()
            .Where(c => c.TenantId == tenantId && partyIds.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, ct);
        var groupRules = await CustomerGroupService.ByIdAsync(db, tenantId, ct);
        // Each bill's live charges so far: their total and the date of the last one.
        var billIds = ledger.Select(c => c.SourceId).ToList();
        // Only posted charges count, so a voided charge no longer uses up the cap or starts a new
        // waiting gap.
        var lastNote = (await db.LatePaymentCharges.AsNoTracking()
            .Where(x => x.TenantId == tenantId
                && x.Status == DocumentStatus.Posted
                && billIds.Contains(x.SourceId))
            .Select(x => new { x.SourceId, x.Amount, x.BusinessDate })
            .ToListAsync(ct))
            .GroupBy(x => x.SourceId)
            .ToDictionary(g => g.Key, g => (g.Sum(x => x.Amount), g.Max(x => x.BusinessDate)));
        // Sums every open item of each customer, not only sales, for the owes figure shown beside
        // them.
        var owes = all.GroupBy(c => c.PartyId).ToDictionary(g => g.Key, g => g.Sum(c => c.Due));
        var planned = new List<Planned>();
        foreach (var item in ledger)
        {
            // A sale whose customer row was not loaded for this tenant is skipped.
            if (!customers.TryGetValue(item.PartyId, out var cust)) continue;
            var credit = CustomerGroupService.CreditOf(cust, groupRules);
            // Credit days come from the customer or their group first, then the shop's overdue
            // days, else 0 with "none". A sale of 1 March with 30 credit days is due 31 March; on
            // 10 April it is 10 days past.
            var (days, from) = credit.Days is { } d ? (d, CustomerGroupService.From(credit.DaysFrom))
                : shopDays is { } own ? (own, "shop") : (0, "none");
            var dueDate = item.Date.AddDays(days);
            var past = today.DayNumber - dueDate.DayNumber;
            // With AfterDays 7, the sale above qualifies on 7 April and not before.
            if (past < rules.AfterDays) continue;
            // For a bill never charged this yields 0 and a default date, so the next line uses
            // ContainsKey to keep that default from being read as a charge date.
            var (charged, lastCharge) = lastNote.GetValueOrDefault(item.SourceId);
            var asOf = lastNote.ContainsKey(item.SourceId) ? lastCharge : (DateOnly?)null;
            // Gap check: last charged on 1 April with EveryDays 30, the bill is left off until 1
            // May (day 30).
            if (asOf is { } d0 && today.DayNumber - d0.DayNumber < rules.EveryDays) continue;
            // Percent is taken of what is still due on the bill, not of the sale total: 2% of Rs
            // 2,500 due is Rs 50.00, rounded by Money.Round.
            var amount = rules.Kind == "fixed" ? rules.Value : Money.Round(item.Due * rules.Value / 100m);
            var cut = false;
            // The cap limits all posted charges on the bill together. With a cap of 100 and 80
            // already charged, a charge of 50 is cut to 20; once 100 is reached, the amount
            // becomes 0.
            if (rules.CapPerBill is { } cap && amount > cap - charged)
            {
                amount = Math.Max(0m, cap - charged);
                cut = true;
            }
            // A cut to 0, or a rule value of 0, drops the bill here, so no zero charge is ever
            // planned.
            if (amount <= 0) continue;
            var basis = rules.Kind == "fixed"
                ? $"Rs {Rs(rules.Value)} a bill"
                : $"{rules.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture)}% of Rs {Rs(item.Due)} overdue";
            // Builds the line's explanation, for example "2% of Rs 2,500.00 overdue; 10 days past
            // 31-03-2025 (30 credit days)." The credit-days part is left out when days is 0.
            var rule = $"{basis}; {past} {(past == 1 ? "day" : "days")} past {dueDate:dd-MM-yyyy}"
                + (days > 0 ? $" ({days} credit {(days == 1 ? "day" : "days")})" : string.Empty)
                + (cut ? $"; the cap of Rs {Rs(rules.CapPerBill!.Value)} a bill leaves Rs {Rs(amount)}" : string.Empty)
                + ".";
            planned.Add(new Planned(cust, credit, days, from, owes.GetValueOrDefault(cust.Id),
                new LateChargeLineDto(item.SourceType, item.SourceId, item.Number, item.Date, dueDate, past,
                    item.Due, charged, asOf, amount, rule)));
        }
        return planned;
    }

    /// <summary>
    /// Charges the picked bills. One journal per bill: Dr the customer's Receivable, Cr
    /// late-payment-income. The server re-derives each pick's live amount; a pick whose amount has
    /// changed since the list was shown, or that no longer qualifies, names the bills to refresh and
    /// fails the whole set before any bill is charged. Re-posting the same command replays the
    /// same result.
    /// </summary>
    public async Task<LateChargesPostedDto> PostAsync(Actor actor, PostLateChargesRequest r, CancellationToken ct)
    {
        actor.Require(CommandType);
        // A missing list is treated as empty and then rejected.
        var picks = r.Charges ?? Array.Empty<LateChargePickDto>();
        if (picks.Count == 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["charges"] = "Tick at least one bill to charge." });
        // The same bill for the same customer may appear once; a duplicate fails the whole request
        // before anything is read.
        if (picks.GroupBy(p => (p.CustomerId, p.SourceId)).Any(g => g.Count() > 1))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["charges"] = "Each bill once." });
        // The hash lets the guard tell a true retry of this command id from a different request
        // reusing it.
        var hash = RequestHash.Of(r);
        await uow.WriteAsync(async () =>
        {
            // On a replay nothing is written again; the charges of the first run are read back by
            // command id below.
            if ((await guard.ExistingResultAsync(r.CommandId, CommandType, hash, ct)).HasValue)
                return true;
            var store = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            var rules = SettingsOf(store);
            // Checked again at post time, since the settings may have been switched off after the
            // list was shown.
            if (!rules.On)
                throw new DomainException("late_charge.off",
                    "Late payment charges are switched off (Settings › Payments › Late payment charges).");
            var utcNow = clock.UtcNow;
            var businessDate = clock.BusinessDate(utcNow);
            var planned = new List<Planned>();
            // Plans once per distinct picked customer, so a bill is judged against the same live
            // data the preview would show now.
            foreach (var customerId in picks.Select(p => p.CustomerId).Distinct())
                planned.AddRange(await PlanAsync(actor.TenantId, customerId, store, businessDate, ct));
            var bad = new Dictionary<string, object>();
            var keep = new List<Planned>();
            for (var i = 0; i < picks.Count; i++)
            {
                var pick = picks[i];
                var p = planned.FirstOrDefault(q =>
                    q.Customer.Id == pick.CustomerId && q.Line.SourceId == pick.SourceId);
                if (p == null)
                    bad[$"charges[{i}]"] = "This bill cannot be charged now: it was paid, is not overdue long enough, or was charged in the last "
                        + $"{rules.EveryDays} days. Look at the list again.";
                else if (p.Line.Amount != pick.Amount)
                    bad[$"charges[{i}]"] = $"{p.Line.BillNumber} of {p.Customer.Name} would now be charged "
                        + $"Rs {Rs(p.Line.Amount)}, not Rs {Rs(pick.Amount)}. Look at the list again.";
                else
                    keep.Add(p);
            }
            // All picks are checked before any charge is created, so a single stale pick fails the
            // whole set and each bad pick is named by its index.
            if (bad.Count > 0)
                throw new DomainException("late_charge.changed",
                    "Some charges have changed since the list was shown. Look at the list again.", bad);
            // The branch code prefixes each charge number, as in "{code}-LP".
            var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == actor.BranchId, ct);
            foreach (var plan in keep)
            {
                var charge = new Domain.Parties.LatePaymentCharge
                {
                    Id = Ids.New(), TenantId = actor.TenantId, BranchId = actor.BranchId,
                    CustomerId = plan.Customer.Id, CustomerName = plan.Customer.Name,
                    SourceType = plan.Line.SourceType, SourceId = plan.Line.SourceId,
                    BillNumber = plan.Line.BillNumber, BillDate = plan.Line.BillDate,
                    DueDate = plan.Line.DueDate, OverdueDays = plan.Line.OverdueDays, OverdueAmount = plan.Line.Due,
                    Kind = rules.Kind, Rate = rules.Value, Amount = plan.Line.Amount,
                    BusinessDate = businessDate, PostedAtUtc = utcNow, CommandId = r.CommandId,
                    StaffId = actor.StaffId, StaffName = actor.StaffName,
                };
                // Each charge takes its own number, so one post of several bills uses several
                // numbers from the series.
                charge.Number = await numbering.NextAsync(actor.TenantId, actor.BranchId, null,
                    Source, $"{branch.Code}-LP", ct);
                db.LatePaymentCharges.Add(charge);
                // The debit carries the customer as party so the charge lands on their khata; both
                // sides are the charge amount, so the entry balances.
                var je = new JournalDraft()
                    .Debit("1100", charge.Amount, PartyType.Customer, charge.CustomerId)
                    .Credit("4900", charge.Amount);
                var entry = await journal.PostAsync(actor, businessDate, Source, charge.Id, charge.Number,
                    $"Late payment charge on {charge.BillNumber} ({charge.OverdueDays} {(charge.OverdueDays == 1 ? "day" : "days")} overdue)",
                    je, ct);
                audit.Record(actor, actor.TenantId, "late_charge.post", Source, charge.Id,
                    after: new
                    {
                        number = charge.Number, customer = charge.CustomerName,
                        bill = charge.BillNumber, overdueDays = charge.OverdueDays, overdueAmount = charge.OverdueAmount,
                        kind = charge.Kind, rate = charge.Rate, amount = charge.Amount, journal = entry.Number,
                    });
                // The outbox event carries the full charge payload; the void path sends the same
                // shape with its void fields filled.
                await outbox.AddAsync(actor, "late_charge.posted", Source, charge.Id, Payload(charge), ct);
            }
            // Recorded last, inside the same write, with the command id as the result that a
            // replay finds.
            guard.Record(actor, r.CommandId, CommandType, hash, Source, r.CommandId);
            return true;
        }, ct);
        // Reads back by command id and tenant, which serves the first run and any replay alike.
        var posted = await db.LatePaymentCharges.AsNoTracking()
            .Where(x => x.CommandId == r.CommandId && x.TenantId == actor.TenantId).OrderBy(x => x.Number)
            .ToListAsync(ct);
        var dtos = await ToDtosAsync(posted, ct);
        // The total counts only charges still posted, so a replay after a void reports less than
        // the first run.
        return new LateChargesPostedDto(dtos, dtos.Where(d => d.Status == "posted").Sum(d => d.Amount));
    }

    // ---------------------------------------------------------------- VOID & QUERIES

    /// <summary>
    /// Voids a charge, on its own business day only, by reversing its journal. A reason is
    /// required. Idempotent on the command id; voiding a voided charge is refused.
    /// </summary>
    public async Task<LateChargeDto> VoidAsync(Actor actor, Guid id, VoidDocumentRequest r, CancellationToken ct)
    {
        actor.Require(CommandType);
        // Hashes the id together with the request, so reusing a command id for another charge is
        // told apart from a retry.
        var hash = RequestHash.Of(new { id, r });
        var charges = await uow.WriteAsync(async () =>
        {
            // A replay returns the charge id from the first run before any of the checks below, so
            // a retry succeeds even though the charge is now voided.
            if ((await guard.ExistingResultAsync(r.CommandId, VoidCommandType, hash, ct)) is { } existing)
                return existing;
            if (string.IsNullOrWhiteSpace(r.Reason))
                throw new DomainException("late_charge.void_reason_required", "Enter the reason for voiding the charge.",
                    new Dictionary<string, object> { ["reason"] = "Say why (charged by mistake, paid on time, the shop forgave it…)." });
            // The limit of 300 applies to the trimmed reason.
            var reason = r.Reason.Trim();
            if (reason.Length > 300)
                throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object> { ["reason"] = "Keep the reason to 300 characters." });
            var charge = await db.LatePaymentCharges.SingleOrDefaultAsync(c => c.Id == id && c.TenantId == actor.TenantId, ct)
                ?? throw new NotFoundException("Late payment charge", id);
            if (charge.Status == DocumentStatus.Voided)
                throw new DomainException("late_charge.already_voided", $"{charge.Number} is already voided.");
            var now = clock.UtcNow;
            var today = clock.BusinessDate(now);
            // Compares with the business date, not the UTC day of posting, so the cut-off follows
            // the shop's day.
            if (charge.BusinessDate != today)
                throw new DomainException("late_charge.void_too_late",
                    $"Only today's charges can be voided; {charge.Number} is of {charge.BusinessDate:dd-MM-yyyy}. "
                    + "To let the customer off it now, take it off their khata another way "
                    + "(a payment received, or an adjustment by the owner).",
                    new Dictionary<string, object> { ["businessDate"] = charge.BusinessDate, ["today"] = today });
            // Picks the original entry: same source and charge, and not itself a reversal.
            var je = await db.JournalEntries.Include(e => e.Lines).AsNoTracking()
                .SingleOrDefaultAsync(e => e.SourceType == Source && e.SourceId == charge.Id
                    && e.ReversalOfId == null, ct)
                ?? throw new DomainException("late_charge.void_no_entry",
                    $"The journal entry of {charge.Number} is missing, so it cannot be reversed.");
            var reversal = new JournalDraft();
            // Each line adds a debit of its credit and a credit of its debit, so the amounts swap
            // sides: Dr 50 on the customer becomes Cr 50.
            foreach (var l in je.Lines.OrderBy(l => l.LineNo))
                reversal.Debit(l.AccountCode, l.Credit, l.PartyType, l.PartyId)
                    .Credit(l.AccountCode, l.Debit, l.PartyType, l.PartyId);
            // The reversal is dated today, the same day as the charge, and numbered after the
            // charge with "-V".
            var entry = await journal.PostAsync(actor, today, VoidSource, charge.Id,
                $"{charge.Number}-V", $"Void {charge.Number}: {reason}", reversal, ct);
            // Links the reversal to the entry it undoes; the lookup above skips entries with this
            // link set.
            entry.ReversalOfId = je.Id;
            charge.Status = DocumentStatus.Voided;
            charge.VoidedAtUtc = now;
            // An empty staff id is stored as no voider, while the name is kept as given.
            charge.VoidedBy = actor.StaffId == Guid.Empty ? null : actor.StaffId;
            charge.VoidedByName = actor.StaffName;
            charge.VoidReason = reason;
            audit.Record(actor, actor.TenantId, "late_charge.void", Source, charge.Id,
                before: new { status = "posted" },
                after: new { status = "voided", number = charge.Number, customer = charge.CustomerName,
                    amount = charge.Amount, journal = entry.Number },
                reason: reason);
            // Sent as aggregate version 2, after the posting event.
            await outbox.AddAsync(actor, "late_charge.voided", Source, charge.Id, Payload(charge), ct, aggregateVersion: 2);
            guard.Record(actor, r.CommandId, VoidCommandType, hash, Source, charge.Id);
            return charge.Id;
        }, ct);
        // Re-reads through GetAsync, so the caller sees the voided status and the reversal's
        // journal number.
        return await GetAsync(actor, charges, ct);
    }

    public async Task<LateChargeDto> GetAsync(Actor actor, Guid id, CancellationToken ct)
    {
        // Cashiers and report viewers may read charges without being allowed to post or void them.
        actor.RequireAny(CommandType, "payment.receive", "reports.view");
        var charge = await db.LatePaymentCharges.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
            ?? throw new NotFoundException("Late payment charge", id);
        return (await ToDtosAsync([charge], ct)).Single();
    }

    public async Task<LateChargeListDto> ListAsync(Actor actor, Guid? customerId, DateOnly? from, DateOnly? to,
        CancellationToken ct)
    {
        actor.RequireAny(CommandType, "payment.receive", "reports.view");
        var q = db.LatePaymentCharges.AsNoTracking().Where(x => x.TenantId == actor.TenantId);
        if (customerId is { } cid) q = q.Where(x => x.CustomerId == cid);
        if (from is { } f) q = q.Where(x => x.BusinessDate >= f);
        if (to is { } t) q = q.Where(x => x.BusinessDate <= t);
        // Newest first, at most 500 rows; the total below covers only the rows returned.
        var charges = await q.OrderByDescending(x => x.PostedAtUtc).ThenByDescending(x => x.Number).Take(500).ToListAsync(ct);
        var dtos = await ToDtosAsync(charges, ct);
        return new LateChargeListDto(dtos, dtos.Where(d => d.Status == "posted").Sum(d => d.Amount));
    }

    private async Task<IReadOnlyList<LateChargeDto>> ToDtosAsync(IReadOnlyList<Domain.Parties.LatePaymentCharge> charges,
        CancellationToken ct)
    {
        var ids = charges.Select(c => c.Id).ToList();
        // One query loads the entries of both sources for all charges, rather than one query per
        // charge.
        var entries = (await db.JournalEntries.AsNoTracking().Where(e => ids.Contains(e.SourceId)
                && (e.SourceType == Source || e.SourceType == VoidSource))
            .Select(e => new { e.SourceId, e.SourceType, e.Number }).ToListAsync(ct))
            .ToList();
        // Any status other than Voided is shown as "posted". A void block is built only when the
        // charge is voided and has a void time.
        return charges.Select(c => new LateChargeDto(
            c.Id, c.Number, c.CustomerId, c.CustomerName, c.SourceType, c.SourceId, c.BillNumber,
            c.BillDate, c.DueDate, c.OverdueDays, c.OverdueAmount, c.Kind, c.Rate, c.Amount, c.BusinessDate,
            c.PostedAtUtc, c.StaffName, c.Status == DocumentStatus.Voided ? "voided" : "posted",
            c.Status == DocumentStatus.Voided && c.VoidedAtUtc is { } va
                ? new DocumentVoidDto(va, c.VoidedByName ?? string.Empty, c.VoidReason ?? string.Empty, 0,
                    entries.FirstOrDefault(e => e.SourceId == c.Id && e.SourceType == VoidSource)?.Number)
                : null,
            entries.FirstOrDefault(e => e.SourceId == c.Id && e.SourceType == Source)?.Number)).ToList();
    }

    /// <summary>
    /// Shared body of both outbox events, so consumers read one shape for posting and voiding.
    /// </summary>
    private static object Payload(Domain.Parties.LatePaymentCharge c) => new
    {
        id = c.Id, number = c.Number, customerType = "customer",
        customerId = c.CustomerId, customerName = c.CustomerName,
        billType = c.SourceType, billId = c.SourceId, billNumber = c.BillNumber,
        billDate = c.BillDate, dueDate = c.DueDate, overdueDays = c.OverdueDays,
        overdueAmount = c.OverdueAmount, kind = c.Kind, rate = c.Rate, amount = c.Amount,
        businessDate = c.BusinessDate, postedAtUtc = c.PostedAtUtc, by = c.StaffName,
        voidedAtUtc = c.VoidedAtUtc, voidReason = c.VoidReason,
        staffId = c.StaffId, commandId = c.CommandId, voidedBy = c.VoidedBy, voidedByName = c.VoidedByName,
    };

    /// <summary>
    /// Invariant culture with thousands separators and two decimals: 12345.5 becomes "12,345.50",
    /// whatever the server's locale.
    /// </summary>
    private static string Rs(decimal amount) => amount.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// One planned bill with its customer context, so PreviewAsync can group lines per customer and
    /// PostAsync can match picks.
    /// </summary>
    private sealed record Planned(Domain.Parties.Customer Customer, Domain.Parties.CustomerCredit Credit,
        int CreditDays, string CreditDaysFrom, decimal Owes, LateChargeLineDto Line);
}
