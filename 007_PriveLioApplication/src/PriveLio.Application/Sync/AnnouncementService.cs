using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using PriveLio.Application.Posting;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>When the cloud's announcements for this store were last checked; null = never checked.</summary>
public sealed class AnnouncementClock
{
    public DateTime? LastCheckedAtUtc { get; set; }
}

/// <summary>Mirrors the cloud's announcements for this store and lists the ones that are live now.</summary>
public sealed class    AnnouncementService(IStoreDb db, ICloudClient cloud, ISecretProtector secrets,
    Posting.UnitOfWork uow, AnnouncementClock checkedAt, IClock clock)
{
    public const int Keep = 20;

    public async Task<bool> RefreshAsync(CancellationToken ct)
    {
        var s = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (s is null || !s.IsPaired || SyncPause.PausedNow(s, clock.UtcNow)) return false;
        CloudAnnouncementsResponse response;
        try { response = await cloud.AnnouncementsAsync(new Uri(s.CloudUrl), secrets.Unprotect(s.DeviceTokenProtected), ct); }
        catch (Exception ex) when (ex is CloudUnreachableException or CloudRefusedException) { return false; }
        var now = clock.UtcNow;
        var incoming = response.Announcements
            .Where(a => a.Id != Guid.Empty)
            .DistinctBy(a => a.Id)     // fail-soft to one copy, never two rows for one upstream id
            .Take(Keep).ToList();
        await uow.WriteAsync(async () =>
        {
            var existing = await db.CloudAnnouncements.Where(a => a.TenantId == s.TenantId).ToDictionaryAsync(a => a.Id, ct);
            // Retract first: an announcement the cloud stopped sending is withdrawn, not merely aged out.
            foreach (var gone in existing.Values.Where(k => incoming.All(i => i.Id != k.Id))) db.CloudAnnouncements.Remove(gone);
            foreach (var a in incoming)
            {
                if (!existing.TryGetValue(a.Id, out var row))
                {
                    row = new CloudAnnouncement { Id = a.Id, TenantId = s.TenantId };
                    db.CloudAnnouncements.Add(row);
                }
                row.Title = Cut(a.Title, 160);
                row.Body = Cut(a.Body, 2000);
                row.Severity = a.Severity is "warning" or "critical" ? a.Severity : "info";
                row.StartsAtUtc = a.StartsAt.ToUniversalTime();
                row.EndsAtUtc = a.EndsAt?.ToUniversalTime();
                row.FetchedAtUtc = now;
            }
            return true;
        }, ct);
        checkedAt.LastCheckedAtUtc = now;
        return true;
    }

    /// <summary>Live = started and not yet ended, most severe first then newest start, for the given
    /// tenant only.</summary>
    public async Task<IReadOnlyList<CloudAnnouncement>> LiveAsync(Guid tenantId, CancellationToken ct)
    {
        var now = clock.UtcNow;
        var rows = await db.CloudAnnouncements.AsNoTracking()
            .Where(a => a.TenantId == tenantId).ToListAsync(ct);
        return rows.Where(a => a.StartsAtUtc <= now && (a.EndsAtUtc == null || a.EndsAtUtc > now))
            .OrderBy(a => a.Severity switch { "critical" => 0, "warning" => 1, _ => 2 })
            .ThenByDescending(a => a.StartsAtUtc)
            .ToList();
    }

    public DateTime? LastCheckedAtUtc => checkedAt.LastCheckedAtUtc;
    private static string Cut(string? text, int max)
    {
        var t = (text ?? string.Empty).Trim();
        return t.Length <= max ? t : t[..max];
    }
}
