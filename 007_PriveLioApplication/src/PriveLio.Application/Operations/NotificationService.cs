using System.Globalization;
using PriveLio.Application.Posting;
using PriveLio.Application.Reporting;
using PriveLio.Application.Licensing;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Operations;

/// <summary>
/// The notification centre.
///
/// Bootstrap's navbar dropdowns only toggle on pages that load its JavaScript,
/// so the bell used to render only on the dashboard and hover only revealed
/// it. This service turns the same situation data into a durable, per-person
/// feed the layout can poll from any page — plus announcements, which are not
/// on the dashboard at all.
///
/// Read state does not live on the source rows. One source produces many
/// rows; each row instead carries a fingerprint of the state it described, so
/// an existing cashier reads a fault once but sees it again when it changes.
/// Reads that no longer match anything are left in place (`NotificationRead`).
/// </summary>
public sealed class NotificationService
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly DashboardService dashboard;
    private readonly AnnouncementService announcements;
    private readonly UpdateService updates;
    private readonly IClock clock;

    public NotificationService(IStoreDb db, UnitOfWork uow, DashboardService dashboard,
        AnnouncementService announcements, UpdateService updates, IClock clock)
    {
        this.db = db;
        this.uow = uow;
        this.dashboard = dashboard;
        this.announcements = announcements;
        this.updates = updates;
        this.clock = clock;
    }

    // counts the dashboard's situation board shows and the bell would otherwise
    // duplicate
    private static readonly HashSet<string> DashboardOnly = ["orders_held"];

    // alert keys owned by the plan/licence entry, which goes where the account
    // section is rather than to a page the cashier may not have
    private static readonly HashSet<string> LicenceKeys =
        ["licence_grace", "licence_restricted", "licence_suspended", "trial"];

    public async Task<NotificationListDto> ListAsync(Actor actor, CancellationToken ct)
    {
        actor.RequireAny("dashboard.view", "sale.post");

        var items = await CurrentAsync(actor, ct);
        var reads = await db.NotificationReads.AsNoTracking()
            .Where(r => r.StaffId == actor.StaffId)
            .ToDictionaryAsync(r => r.Key, r => r.Fingerprint, ct);

        // One activity feed, not three lists at three steps by three names.
        // Bootstrap already sorts the bell chronologically within a bucket;
        // across buckets a completed pull was buried under two attention rows
        // and nothing in it ordered stock above a request above an expiry.
        var all = items.Select(i => i.Item with
            {
                Unread = !reads.TryGetValue(i.Item.Key, out var seen) || seen != i.Fingerprint,
            })
            .ToList();

        return new NotificationListDto(all,
            all.Count(i => i.Unread), clock.UtcNow);
    }

    public async Task<NotificationListDto> MarkReadAsync(Actor actor,
        MarkNotificationsReadRequest r, CancellationToken ct)
    {
        actor.RequireAny("dashboard.view", "sale.post");

        var current = await CurrentAsync(actor, ct);
        HashSet<string>? ids = r.Ids is { Count: > 0 } list
            ? list.ToHashSet(StringComparer.Ordinal) : null;
        var chosen = current.Where(i => ids is null || ids.Contains(i.Item.Id)).ToList();

        if (chosen.Count > 0)
        {
            var now = clock.UtcNow;
            await uow.WriteAsync(async () =>
            {
                var keys = chosen.Select(c => c.Item.Key).ToList();
                var existing = await db.NotificationReads
                    .Where(x => x.StaffId == actor.StaffId && keys.Contains(x.Key))
                    .ToDictionaryAsync(x => x.Key, ct);

                foreach (var i in chosen)
                    if (existing.TryGetValue(i.Item.Key, out var row))
                    {
                        row.Fingerprint = i.Fingerprint;
                        row.ReadAtUtc = now;
                    }
                    else
                    {
                        db.NotificationReads.Add(new PriveLio.Domain.Identity.NotificationRead
                        {
                            StaffId = actor.StaffId, Key = i.Item.Key,
                            Fingerprint = i.Fingerprint, ReadAtUtc = now
                        });
                    }
                return true;
            }, ct);
        }

        return await ListAsync(actor, ct);
    }

    /// <summary>
    /// What the bell shows right now, each with the fingerprint of the state it
    /// shows. The fingerprint is stored rather than compared as two values
    /// separately so "read, fixed, broken again with a new count" reads as new
    /// rather than as two unrelated rows both still holding a read.
    /// </summary>
    private sealed record Current(NotificationDto Item, string Fingerprint);

    private async Task<IReadOnlyList<Current>> CurrentAsync(Actor actor, CancellationToken ct)
    {
        var list = new List<Current>();

        void Add(string key, string kind, string icon, string tone, string title,
            string? text, int count, string? link, DateTime? at, string fingerprintState)
        {
            var fp = RequestHash.OfText(fingerprintState)[..12];
            var item = new NotificationDto($"{key}@{fp}", key, kind, icon, tone, title,
                text, count, link, at, Unread: true);
            list.Add(new Current(item, fp));
        }

        // Announcements appear only while live (start/end in UTC), which is what
        // makes a holiday notice go away on its own instead of lingering.
        if (actor.Can("store.configure"))
        {
            foreach (var a in await announcements.LiveAsync(actor.TenantId, ct))
            {
                var key = $"announcement:{a.Id:N}";
                var tone = a.Severity switch { "critical" => "danger", "warning" => "warning", _ => "info" };
                // The title is in the fingerprint: editing one in place must read
                // as news, not as a row nobody has to look at again.
                Add(key, "announcement", "bi-megaphone", tone, a.Title, a.Body, 1, null,
                    a.StartsAtUtc, $"{a.Title}|{a.Body}|{a.Severity}|{a.StartsAtUtc:O}|{a.EndsAtUtc:O}");
            }
        }

        // The health entries — held orders, backlog, faulty settings and the
        // licence — computed by one service so the dashboard card and the bell
        // cannot disagree about whether something needs doing.
        var situation = await dashboard.AttentionAsync(actor,
            clock.BusinessDate(clock.UtcNow), ct);
        var attention = situation.Where(a => !DashboardOnly.Contains(a.Key)).ToList();
        foreach (var a in attention.OrderBy(a => a.Tone switch { "danger" => 0, "warning" => 1, _ => 2 }))
        {
            var link = LicenceKeys.Contains(a.Key) && actor.Can("account.manage") ? "plan" : a.Link;
            Add(a.Key, "attention", a.Icon, a.Tone, a.Text, null, a.Count, link, null, a.Text);
        }

        if (actor.Can("store.configure"))
        {
            // Sales rung on a billing scale that could not be posted by themselves:
            // no item with their PLU, not enough stock, a closed books date. They
            // stay on the scale, so the money is intact but the till is blind —
            // and last time nothing pointed at them at all.
            if (await db.BillingScaleRecords.AsNoTracking()
                .CountAsync(r => r.TenantId == actor.TenantId && r.Status == "review", ct) is int review and > 0)
            {
                Add("billing_scale_review", "attention", "bi-speedometer", "warning",
                    $"{review} scale record(s) wait for you (Settings › Scales › Records to review)",
                    "Sales from a billing scale that could not be posted by themselves: no item with their PLU, not enough stock, closed books.",
                    review, "settings?section=scales", null, review.ToString(CultureInfo.InvariantCulture));
            }

            // Any scale whose last contact was a failure counts — its sales stay
            // safely on it (nothing is lost), but the lens has gone dark until
            // someone notices, and the journal shows nothing meanwhile.
            var run = await db.BillingScales.AsNoTracking()
                .Where(s => s.TenantId == actor.TenantId && s.IsActive && s.LastError != null
                    && (s.LastContactAtUtc == null || s.LastErrorAtUtc > s.LastContactAtUtc))
                .Select(s => s.Name).ToListAsync(ct);
            if (run.Count > 0) Add("billing_scale_error", "attention", "bi-speedometer", "danger",
                "Billing scale not answering: " + string.Join(", ", run),
                "Its sales stay safely on the scale until it answers again. Check that it is on and its network cable or COM port.",
                run.Count, "settings?section=scales", null, string.Join("|", run));
        }

        // The signed update manifest can say a version exists weeks before its
        // notes are endorsed. Only a gate that would actually refuse posting
        // belongs on a cashier's screen.
        if (actor.Can("store.configure")
            && !attention.Any(a => a.Key is "update_required" or "update_tonight")
            && updates.Status(actor) is { Available: { } update, State: "available" or "downloading" or "ready" } us)
        {
            Add("update", "update", "bi-cloud-arrow-down",
                update.Critical ? "danger" : "info",
                us.State == "ready"
                    ? $"PriveLio {update.Version} is downloaded and ready to install"
                    : $"PriveLio {update.Version} is available",
                update.Title ?? (update.Critical ? "A security update." : null),
                1, "settings?section=system", update.ReleasedAtUtc, $"{update.Version}|{us.State}");
        }

        return list;
    }
}
