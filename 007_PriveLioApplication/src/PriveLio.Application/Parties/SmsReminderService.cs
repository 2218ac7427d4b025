using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain;
using PriveLio.Domain.Common;
using PriveLio.Domain.Parties;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Parties;

/// <summary>Payment reminders by SMS for the khata: who may be sent one (a Pakistani mobile, not asked off, not
/// reminded lately), the queue and the worker that sends what was queued.</summary>
public sealed class SmsReminderService(
    IStoreDb db,
    UnitOfWork uow,
    CommandGuard guard,
    Audit audit,
    IClock clock,
    SmsReminderSettingsService settings,
    SendPkClient sendPk,
    SmsSignal signal)
{
    public const string CommandType = "khata.sms";

    /// <summary>A reminder whose gateway cannot be reached is tried again for a day, then marked failed.</summary>
    public static readonly TimeSpan GiveUpAfter = TimeSpan.FromHours(24);

    /// <summary>Who would be sent one and, for each, why not when it won't. Pass one customer's id to check
    /// only him, whatever he owes.</summary>
    public async Task<SmsReminderPreviewDto> PreviewAsync(Actor actor, int overdueDays, CancellationToken ct,
        Guid? customerId = null)
    {
        actor.Require(CommandType);
        if (overdueDays is < 0 or > 3650)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["overdueDays"] = "Enter 0 to 3650 days." });

        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var all = await CandidatesAsync(actor.TenantId, customerId is { } one ? [one] : null, s, ct);
        // When one customer is asked about, he is shown whatever he owes and however overdue he is.
        var shown = all.Where(c => customerId is not null || (c.Owes > 0 && c.OverdueDays > overdueDays))
            .OrderByDescending(c => c.OverdueDays).ThenByDescending(c => c.Owes).ThenBy(c => c.Customer.Name, StringComparer.OrdinalIgnoreCase)
            .Select(c => new SmsReminderCandidateDto(c.Customer.Id, c.Customer.Name, c.Customer.Code,
                WalkInBuyer.MaskPhone(c.Customer.Phone), c.Owes, c.OverdueDays, c.Reason is null, c.Reason, c.LastAtUtc)).ToList();
        var configured = SmsReminderSettingsService.Missing(s);
        return new SmsReminderPreviewDto(overdueDays, shown, configured is null, configured);
    }

    /// <summary>Put them on the queue; the worker sends them. Re-pressing with the same command id joins what
    /// was queued before instead of reminding anyone twice. Anyone who can't be sent one now is left out and
    /// named among the refusals.</summary>
    public async Task<SmsRemindersQueuedDto> QueueAsync(Actor actor, SendSmsRemindersRequest r, CancellationToken ct)
    {
        actor.Require(CommandType);
        var ids = r.CustomerIds?.Distinct().ToList() ?? [];
        if (ids.Count == 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["customerIds"] = "Tick at least one customer." });
        if (ids.Count > 500)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["customerIds"] = "Send to at most 500 customers at once." });

        var hash = RequestHash.Of(r);
        var refused = new List<SmsReminderRefusalDto>();

        await uow.WriteAsync(async () =>
        {
            if (await guard.ExistingResultAsync(r.CommandId, CommandType, hash, ct) is not null) return true; // pressed twice: already queued

            var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            if (SmsReminderSettingsService.Missing(s) is { } missing)
                throw new DomainException("sms.not_ready",
                    "SMS reminders are not set up: " + missing + " (Settings › Notifications › SMS reminders).");

            var now = clock.UtcNow;
            var today = clock.BusinessDate(now);
            var candidates = (await CandidatesAsync(actor.TenantId, ids, s, ct)).ToDictionary(c => c.Customer.Id);
            foreach (var customerId in ids)
            {
                // An unknown customer fails the whole call; one asked off or reminded lately is a refusal:
                // the rest are queued without him and he is named afterwards.
                if (!candidates.TryGetValue(customerId, out var c))
                    throw new NotFoundException("Customer", customerId);
                if (c.Reason is { } why)
                {
                    refused.Add(new SmsReminderRefusalDto(customerId, c.Customer.Name, $"{c.Customer.Name} {why}."));
                    continue;
                }

                var reminder = new SmsReminder
                {
                    Id = Ids.New(), TenantId = actor.TenantId,
                    CustomerId = customerId, CustomerName = c.Customer.Name,
                    Mobile = PakistaniMobile.ForSms(c.Customer.Phone)!,
                    MobileMasked = WalkInBuyer.MaskPhone(c.Customer.Phone)!,
                    AmountDue = c.Owes, OverdueDays = c.OverdueDays,
                    Status = "queued", NextAttemptAtUtc = now, RequestedAtUtc = now, RequestedOn = today,
                    RequestedBy = actor.StaffId, RequestedByName = actor.StaffName, CommandId = r.CommandId,
                };
                db.SmsReminders.Add(reminder);
                audit.Record(actor, actor.TenantId, "sms.reminder_queued", "sms_reminder", reminder.Id,
                    null, new { customer = c.Customer.Name, mobile = reminder.MobileMasked, reminder.AmountDue, reminder.OverdueDays });
            }
            if (refused.Count == ids.Count) // nobody could be sent a reminder just now: that is not a success
                throw new DomainException("sms.none_to_send",
                    refused.Count == 1 ? refused[0].Reason : "None of these customers can be sent a reminder now.",
                    new Dictionary<string, object>
                        { ["refused"] = refused.Select(x => new Dictionary<string, object?> { ["customerId"] = x.CustomerId, ["reason"] = x.Reason }).ToList() });

            guard.Record(actor, r.CommandId, CommandType, hash, "sms_reminder", r.CommandId);
            uow.AfterCommit(signal.Queued); // wake the worker once the rows are saved
            return true;
        }, ct);

        var queued = await db.SmsReminders.AsNoTracking().Where(x => x.CommandId == r.CommandId && x.TenantId == actor.TenantId)
            .OrderBy(x => x.CustomerName).ToListAsync(ct);
        return new SmsRemindersQueuedDto(queued.Select(Dto).ToList(), refused);
    }

    public async Task<SmsReminderLogDto> LogAsync(Actor actor, Guid? customerId, int page, int pageSize, CancellationToken ct)
    {
        actor.RequireAny(CommandType, "store.configure");
        var query = db.SmsReminders.AsNoTracking().Where(x => x.TenantId == actor.TenantId);
        if (customerId is { } id) query = query.Where(x => x.CustomerId == id);
        page = Math.Max(1, page);
        pageSize = Math.Clamp(pageSize, 1, 200);
        var total = await query.CountAsync(ct);
        var items = await query.OrderByDescending(x => x.RequestedAtUtc).ThenBy(x => x.CustomerName)
            .Skip((page - 1) * pageSize).Take(pageSize).ToListAsync(ct);
        return new SmsReminderLogDto(items.Select(Dto).ToList(), page, pageSize, total);
    }

    /// <summary>One pass of the worker: send up to 50 queued reminders whose next attempt is due.</summary>
    public async Task<int> ProcessDueAsync(CancellationToken ct)
    {
        var now = clock.UtcNow;
        var due = await db.SmsReminders.Where(x => x.Status == "queued" && x.NextAttemptAtUtc <= now)
            .OrderBy(x => x.NextAttemptAtUtc).Take(50).ToListAsync(ct);
        if (due.Count == 0) return 0;

        var store = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var key = settings.ApiKey(store);
        var shop = await SmsReminderSettingsService.ShopNameAsync(db, ct);
        foreach (var reminder in due)
        {
            SmsSendResult result;
            if (SmsReminderSettingsService.Missing(store) is { } missing)
                result = new SmsSendResult(SmsOutcome.Refused, null, null, "Not sent: " + missing);
            else if (key is null)
                result = new SmsSendResult(SmsOutcome.Refused, null, null, "Not sent: The saved SendPK API key cannot be read on this PC (the database was moved or restored here): enter it again.");
            else
                result = await sendPk.SendAsync(key, store.SmsSenderId!, reminder.Mobile,
                    store.SmsTemplateId!, SmsReminderSettingsService.Values(store, reminder.CustomerName, reminder.AmountDue, shop!, reminder.OverdueDays),
                    ct);

            await uow.WriteAsync(() =>
            {
                Apply(reminder, result, clock.UtcNow);
                // Still queued for a retry: it is audited once it is sent or has failed.
                if (reminder.Status != "queued")
                    audit.Record(null, reminder.TenantId,
                        reminder.Status == "sent" ? "sms.reminder_sent" : "sms.reminder_failed",
                        "sms_reminder", reminder.Id, null,
                        new { customer = reminder.CustomerName, mobile = reminder.MobileMasked, amount = reminder.AmountDue,
                            provider = reminder.ProviderId, error = reminder.Failure, attempts = reminder.Attempts });
                return Task.FromResult(true);
            }, ct);
        }
        return due.Count;
    }

    /// <summary>What the provider's answer means for the row. Unreachable = no answer at all: tried again on the
    /// backoff schedule for up to a day; any other problem is final.</summary>
    private static void Apply(SmsReminder reminder, SmsSendResult result, DateTime at)
    {
        reminder.Attempts++;
        reminder.LastAttemptAtUtc = at;
        reminder.ProviderReply = result.Reply;
        switch (result.Outcome)
        {
            case SmsOutcome.Sent:
                reminder.Status = "sent";
                reminder.SentAtUtc = at;
                reminder.ProviderId = result.ProviderId;
                reminder.Failure = null;
                break;
            case SmsOutcome.Unreachable when at - reminder.RequestedAtUtc < GiveUpAfter:
                reminder.NextAttemptAtUtc = at + Backoff(reminder.Attempts);
                reminder.Failure = $"{result.Message} It is tried again at {reminder.NextAttemptAtUtc.AddHours(5):HH:mm}.";
                break;
            case SmsOutcome.Unreachable:
                reminder.Status = "failed";
                reminder.Failure = "Not sent: SendPK could not be reached for a day (" + result.Message.TrimEnd('.')
                    + "). Send it again when this PC is online.";
                break;
            default:
                reminder.Status = "failed";
                reminder.Failure = result.Message;
                break;
        }
    }

    public static TimeSpan Backoff(int attempts) => attempts switch
    {
        <= 1 => TimeSpan.FromMinutes(1),
        2 => TimeSpan.FromMinutes(2),
        3 => TimeSpan.FromMinutes(5),
        4 => TimeSpan.FromMinutes(10),
        5 => TimeSpan.FromMinutes(30),
        _ => TimeSpan.FromHours(1),
    };

    private sealed record Candidate(Customer Customer, decimal Owes, int OverdueDays, string? Reason, DateTime? LastAtUtc);

    /// <summary>All customers of the tenant, or just these: what each owes, how overdue, and why he can't be
    /// sent a reminder now, if so.</summary>
    private async Task<IReadOnlyList<Candidate>> CandidatesAsync(Guid tenantId, IReadOnlyList<Guid>? only, StoreSettings s, CancellationToken ct)
    {
        var customers = await db.Customers.AsNoTracking()
            .Where(c => c.TenantId == tenantId && (only == null || only.Contains(c.Id))).ToListAsync(ct);
        var groups = await CustomerGroupService.ByIdAsync(db, tenantId, ct);

        // Open charges still due, per customer: what he owes and since when.
        var open = (await OpenItems.AllChargesAsync(db, tenantId, PriveLio.Domain.Accounting.PartyType.Customer,
            only?.Count == 1 ? only[0] : null, ct)).Where(c => c.Due > 0).GroupBy(c => c.PartyId)
            .ToDictionary(g => g.Key, g => g.ToList());
        var khata = PriveLio.Application.Settings.ShopSettingsService.KhataOf(s).OverdueDays;
        var today = clock.BusinessDate(clock.UtcNow);
        var window = Math.Clamp(s.SmsMinDaysBetween, 1, 90);
        var cutoff = today.AddDays(-(window - 1));

        var ids = customers.Select(c => c.Id).ToList();
        var todays = (await db.SmsReminders.AsNoTracking().Where(x => ids.Contains(x.CustomerId) && x.Status != "failed")
            .Select(x => new { x.CustomerId, x.RequestedOn, x.RequestedAtUtc }).ToListAsync(ct))
            .GroupBy(x => x.CustomerId).ToDictionary(g => g.Key, g => (At: g.Max(x => x.RequestedAtUtc), On: g.Max(x => x.RequestedOn)));

        var rows = new List<Candidate>(customers.Count);
        foreach (var c in customers)
        {
            var charges = open.GetValueOrDefault(c.Id) ?? [];
            var owes = charges.Sum(x => x.Due);
            var overdueDays = 0;
            if (charges.Count > 0)
            {
                var overdueOwn = 0;
                var overdueByLimit = today.DayNumber - charges.Min(x => x.Date).AddDays(CustomerGroupService.CreditOf(c, groups).Days ?? khata ?? 0).DayNumber;
                overdueDays = Math.Max(overdueOwn, overdueByLimit);
            }
            todays.TryGetValue(c.Id, out var lastReminder);
            string? reason = c.NoSms
                ? "asked not to be sent SMS (No SMS on their account)"
                : PakistaniMobile.Problem(c.Phone) is { } invalid ? invalid
                : owes <= 0 ? "owes nothing"
                : lastReminder.On >= cutoff ? window == 1 ? "was already sent a reminder today"
                    : $"was sent a reminder on {lastReminder.On:dd-MM-yyyy}; the shop sends at most one in {window} days" : null;
            var lastAtUtc = todays.TryGetValue(c.Id, out var last) ? last.At : (DateTime?)null;
            rows.Add(new Candidate(c, owes, overdueDays, reason, lastAtUtc));
        }
        return rows;
    }

    private static SmsReminderDto Dto(SmsReminder x) => new(x.Id, x.CustomerId, x.CustomerName, x.MobileMasked, x.AmountDue,
        x.OverdueDays, x.Status, x.Attempts, x.RequestedAtUtc, x.RequestedByName, x.SentAtUtc, x.ProviderId, x.ProviderReply, x.Failure);
}
