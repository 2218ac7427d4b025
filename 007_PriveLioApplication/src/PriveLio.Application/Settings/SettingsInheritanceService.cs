using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

/// <summary>
/// HQ's control over shared configuration: SettingsInheritance. Every shared section
/// follows the cloud's copy until a manager taps Keep our own. A local edit to a section that
/// still follows makes it the branch's own and records who made the change.
/// "Own" means frozen. Everything reads the one local store_settings row; this service only
/// decides what is in it and what changed.
/// </summary>
public sealed class SettingsInheritanceService
{
    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly Audit _audit;
    private readonly IClock _clock;

    public SettingsInheritanceService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock)
    {
        _db = db;
        _uow = uow;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>The Settings->HQ tab: one row per shared section.</summary>
    public async Task<SettingsInheritanceDto> ListAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        await RefreshAsync(ct);
        return await ReadAsync(ct);
    }

    /// <summary>
    /// Tap "Keep our own": flips the section to frozen, in place, in one transaction, and
    /// records it. Nothing is refetched - the value is already here.
    /// </summary>
    public async Task<SettingsInheritanceDto> KeepOwnAsync(Actor actor, string section, CancellationToken ct)
    {
        actor.Require("store.configure");
        actor.Require("account.manage"); // ending the pairing's control is a deliberate, manager-only act
        var def = SharedSections.Find(section) ?? throw new NotFoundException("Settings section", section);

        await RefreshAsync(ct);

        await _uow.WriteAsync(async () =>
        {
            var link = await _db.SettingsLinks.SingleOrDefaultAsync(
                l => l.TenantId == actor.TenantId && l.Section == def.Key, ct);
            if (link is null)
                throw new DomainException("settings_link.not_shared",
                    def.Title + " is not shared by the business on PriveLio Cloud: it is already this branch's own.");
            if (link.State == "own")
                throw new DomainException("settings_link.already_own", def.Title + " is already this branch's own.");

            var before = new { Section = def.Key, link.State, link.Revision };
            link.State = "own";
            link.Reason = "switched";
            link.ChangedAtUtc = _clock.UtcNow;
            link.ChangedBy = actor.StaffName;
            _audit.Record(actor, actor.TenantId, "settings.inheritance", "settings_link", actor.TenantId, before,
                new { Section = def.Key, link.State, link.Revision, link.Reason });
            return true;
        }, ct);

        return await ReadAsync(ct);
    }

    /// <summary>
    /// The rule that makes it one source of truth: for each section still following, if its
    /// value here is not the value the cloud last handed down, a manager changed something -
    /// which freezes the section and stamps it with who made the change here.
    /// </summary>
    public async Task<int> RefreshAsync(CancellationToken ct)
    {
        var following = await _db.SettingsLinks.AsNoTracking()
            .Where(l => l.State == "follows")
            .ToListAsync(ct);
        if (following.Count == 0) return 0;
        var source = await SourceAsync(_db, ct);

        var changed = following
            .Where(l => SharedSections.Find(l.Section) is { } d && SharedSections.Hash(d.Read(source)) != l.AppliedHash)
            .ToList();
        if (changed.Count == 0) return 0;

        await _uow.WriteAsync(async () =>
        {
            foreach (var seen in changed)
            {
                // Re-read inside the write: the rows read above may have moved while a pull or a
                // manager's "Keep our own" ran.
                var link = await _db.SettingsLinks.SingleAsync(
                    l => l.TenantId == seen.TenantId && l.Section == seen.Section, ct);
                if (link.State != "follows") continue;
                var def = SharedSections.Find(link.Section)!;

                var (who, whenUtc) = await LastLocalEditAsync(def, link.ChangedAtUtc, ct);
                link.State = "own";
                link.Reason = "local_edit";
                link.ChangedAtUtc = whenUtc ?? _clock.UtcNow;
                link.ChangedBy = who ?? "someone on this PC";
                _audit.Record(null, link.TenantId, "settings.inheritance", "settings_link", link.TenantId,
                    new { Section = def.Key, State = "follows", link.Revision },
                    new { Section = def.Key, link.State, link.Revision, link.Reason, link.ChangedBy });
            }
            return true;
        }, ct);
        return changed.Count;
    }

    /// <summary>Who last changed this section here (the newest audit row's staff), for the hint.</summary>
    private async Task<(string? Who, DateTime? When)> LastLocalEditAsync(
        SharedSection def, DateTime since, CancellationToken ct)
    {
        var rows = await _db.AuditEntries.AsNoTracking()
            .Where(a => a.Action == def.AuditAction)
            .OrderByDescending(a => a.AtUtc).Take(20).ToListAsync(ct);
        var entry = rows.FirstOrDefault(a => a.AtUtc > since);
        if (entry is null) return (null, null);
        if (entry.StaffId is { } staffId && staffId != Guid.Empty)
        {
            var staff = await _db.Staff.AsNoTracking()
                .Where(s => s.Id == staffId).Select(s => s.DisplayName).FirstOrDefaultAsync(ct);
            return (staff, entry.AtUtc);
        }
        return (entry.Reason, entry.AtUtc);
    }

    /// <summary>Every shared section, flagged with the store's inheritance state.</summary>
    public async Task<SettingsInheritanceDto> ReadAsync(CancellationToken ct)
    {
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var links = await _db.SettingsLinks.AsNoTracking()
            .Where(l => l.TenantId == settings.TenantId).ToListAsync(ct);

        var rows = SharedSections.All.Select(def =>
        {
            var link = links.FirstOrDefault(l => l.Section == def.Key);
            return (def, link);
        }).Where(x => x.link is not null).Select(x => new InheritedSectionDto(
                x.def.Key,
                x.def.Title,
                x.def.Page,
                x.link!.State,
                x.link.Revision,
                x.link.Reason,
                x.link.ChangedAtUtc,
                x.link.ChangedBy,
                x.def.BranchOwn))
            .ToList();

        return new SettingsInheritanceDto(settings.IsPaired, rows);
    }

    /// <summary>
    /// For sections that gained keys later: a following link whose hash still matches the
    /// section's value without those keys gets the hash of the full value, so nothing is
    /// taken for a local edit just for upgrading.
    /// </summary>
    public static async Task<int> UpgradeAppliedHashesAsync(IStoreDb db, CancellationToken ct)
    {
        var sections = SharedSections.All
            .Where(d => (d.AddedLater?.Count ?? 0) > 0)
            .Select(d => d.Key)
            .ToList();
        var links = await db.SettingsLinks
            .Where(l => l.State == "follows" && sections.Contains(l.Section))
            .ToListAsync(ct);
        if (links.Count == 0) return 0;

        var source = await SourceAsync(db, ct);
        var upgraded = 0;
        foreach (var link in links)
        {
            var def = SharedSections.Find(link.Section)!;
            var now = def.Read(source);
            var then = now.Where(v => !def.AddedLater!.Contains(v.Key))
                .ToDictionary(v => v.Key, v => v.Value);
            if (link.AppliedHash != SharedSections.Hash(now) && link.AppliedHash == SharedSections.Hash(then))
            {
                link.AppliedHash = SharedSections.Hash(now);
                upgraded++;
            }
        }
        await db.SaveChangesAsync(ct);
        return upgraded;
    }

    /// <summary>Gathers the store's shared values and their version stamps for a snapshot.</summary>
    public static async Task<SharedSource> SourceAsync(IStoreDb db, CancellationToken ct)
    {
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var tenant = await db.Tenants.AsNoTracking().SingleAsync(t => t.Id == settings.TenantId, ct);
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == settings.BranchId, ct);
        return new SharedSource(settings, tenant, branch);
    }

    /// <summary>
    /// What a pull offers: every section with its local version and value, and every link of
    /// this tenant for a known section with its state, revision, reason and last change.
    /// </summary>
    public static async Task<(
        Dictionary<string, object?> Versions,
        Dictionary<string, object?> Links)> SnapshotPartsAsync(IStoreDb db, SharedSource source, CancellationToken ct)
    {
        var versions = SharedSections.All.ToDictionary(
            d => d.Key,
            d => (object?)new { Version = d.Version(source.Settings), Value = SharedSections.ToJson(d.Read(source)) });

        var local = await db.SettingsLinks.AsNoTracking()
            .Where(l => l.TenantId == source.Settings.TenantId)
            .OrderBy(l => l.Section).ToListAsync(ct);
        var links = local.Where(l => SharedSections.Find(l.Section) is not null)
            .ToDictionary(l => l.Section, l => (object?)new
            {
                l.State, l.Revision, l.Reason, l.ChangedAtUtc, l.ChangedBy,
            });
        return (versions, links);
    }
}
