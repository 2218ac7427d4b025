/*
 * Builds one whole-store settings snapshot from the settings row, tenant, branch, newest tax
 * profile, price lists and fiscal document counts, then either queues it to the outbox or reports
 * whether a new one is due. BuildAsync returns the payload, a hash over everything except document
 * counts, a queue term made of those counts, and a summed version. QueueAsync flushes pending
 * changes, builds, adds the outbox row and stamps hash, queue term and time on the tracked
 * settings row, which the caller must then save. NeedsSnapshotAsync compares a fresh build with
 * those stamps.
 */
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Application.Sync;
using PriveLio.Contracts;
using PriveLio.Domain.Common;
using PriveLio.Domain.Fiscal;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

/// <summary>store.settings_snapshot builder.</summary>
/// <remarks>
/// <para>Every store.* setting travels as ONE whole-store snapshot. <see cref="NeedsSnapshotAsync"/>
/// reads the one store row under <c>AsNoTracking</c> and recomputes the payload hash on each call.</para>
/// </remarks>
public sealed class SettingsSnapshots
{
    /// <summary>The outbox event type of a settings snapshot.</summary>
    public const string EventType = "store.settings_snapshot";

    /// <summary>A changed queue term re-queues a snapshot only once the last one is at least this old.</summary>
    public static readonly TimeSpan QueueRefresh = TimeSpan.FromMinutes(5);

    /// <summary>
    /// One build's result: the outbox payload, the hash of the hashed subset, the
    /// "portable/queued/held" queue term, and the summed versions passed to the outbox.
    /// </summary>
    private sealed record Built(object Payload, string Hash, string Queue, int Versions);

    private readonly IStoreDb _db;
    private readonly Outbox _outbox;
    private readonly IClock _clock;

    public SettingsSnapshots(IStoreDb db, Outbox outbox, IClock clock)
    {
        _db = db;
        _outbox = outbox;
        _clock = clock;
    }

    /// <summary>Queue the current state as a fresh snapshot row — caller saves (the one settings transaction).</summary>
    public async Task QueueAsync(Actor actor, CancellationToken ct)
    {
        // Flush pending changes first so the snapshot reads them.
        var _ = await _db.SaveChangesAsync(ct);
        var built = await BuildAsync(ct);
        // A tracked read, unlike the ones in BuildAsync, so the stamps set below are written by
        // the caller's save; SingleAsync throws unless exactly one settings row exists.
        var s = await _db.StoreSettings.SingleAsync(ct);
        await _outbox.AddAsync(actor, EventType, "store_settings", s.BranchId,
            built.Payload, ct, built.Versions);
        // These stamps are the baseline NeedsSnapshotAsync compares against, and they persist only
        // when the caller saves.
        s.SettingsSnapshotHash = built.Hash;
        s.SettingsSnapshotQueue = built.Queue;
        s.SettingsSnapshotAtUtc = _clock.UtcNow;
    }

    /// <summary>Dirty ⇔ the hash changed, or the queue term changed and the last snapshot is at least
    /// <see cref="QueueRefresh"/> old (or was never queued).</summary>
    public async Task<bool> NeedsSnapshotAsync(CancellationToken ct)
    {
        // A missing settings row gives null here, and the pattern below treats that, like an
        // unpaired store, as not dirty.
        var s = await _db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (s is not { IsPaired: true }) return false;
        var b = await BuildAsync(ct);
        // && binds tighter than ||, so a hash change alone is enough, while a queue-term change
        // counts only once the last stamp is old enough; a null stamp becomes MinValue, so its age
        // always passes. Example: "3/1/0" stored, "4/0/0" built, stamped 2 minutes ago gives
        // false, and at 5 minutes gives true.
        return s.SettingsSnapshotHash != b.Hash
               || s.SettingsSnapshotQueue != b.Queue
                  && _clock.UtcNow - (s.SettingsSnapshotAtUtc ?? DateTime.MinValue) >= QueueRefresh;
    }

    private async Task<Built> BuildAsync(CancellationToken ct)
    {
        var s = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var tenant = await _db.Tenants.AsNoTracking().SingleAsync(t => t.Id == s.TenantId, ct);
        var branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
        // Takes the profile with the greatest EffectiveFrom, whatever the current date; null when
        // the tenant has none.
        var row = await _db.TaxProfiles.AsNoTracking().Where(x => x.TenantId == s.TenantId)
            .OrderByDescending(x => x.EffectiveFrom).FirstOrDefaultAsync(ct);

        // Stamp the persisted versions onto the wire shapes.
        var receipt = StoreProfileService.ReceiptOf(s) with { Version = s.ReceiptVersion };
        var business = StoreProfileService.BusinessOf(tenant, branch, s) with { Version = s.BusinessVersion };
        var hours = BusinessSettingsService.OpeningHoursOf(s);
        var day = BusinessSettingsService.BusinessDayOf(s);

        var businessSettings = new
        {
            business.BusinessName,
            business.ShopName,
            business.LegalName,
            business.Phone,
            business.Email,
            business.Address,
            business.City,
            business.Ntn,
            business.Version,
            OpeningHours = hours.Set ? hours.Days : null,
            BusinessDayCutoff = day.Cutoff,
        };

        // With no tax profile this yields Enabled false, "online", "sandbox", PosFee false and
        // Version 0.
        var fiscal = new
        {
            Enabled = row?.Mode == FiscalMode.Pral,
            Connection = row?.PralConnection == PralConnection.FiscalComponent ? "fiscal_component" : "online",
            Environment = row?.PralEnvironment == PralEnvironment.Production ? "production" : "sandbox",
            PosId = row?.PosId,
            HasToken = row?.TokenProtected != null,
            Ntn = row?.Ntn,
            Strn = row?.Strn,
            PosFee = row?.PosFeeEnabled ?? false,
            DefaultPctCode = row?.DefaultPctCode,
            Version = row?.Version ?? 0,
        };

        // Sorted in memory after loading with ordinal case-insensitive ordering, so the list order
        // feeding the hash is fixed by this code.
        var priceLists = (await _db.PriceLists.AsNoTracking().Where(l => l.TenantId == s.TenantId).ToListAsync(ct))
            .OrderBy(l => l.Name, StringComparer.OrdinalIgnoreCase)
            .Select(l => new { l.Id, l.Name, l.EffectiveFrom, l.EffectiveTo, l.IsActive })
            .ToList();

        var (shared, inheritance) = await SettingsInheritanceService
            .SnapshotPartsAsync(_db, new(s, tenant, branch), ct);

        // Only this object feeds the hash, so ProfileVersion and the document counts change the
        // payload without changing the hash.
        var hashed = new
        {
            StoreBranchId = s.BranchId,
            BranchCode = branch.Code,
            Receipt = receipt,
            Business = businessSettings,
            Fiscal = fiscal,
            PriceLists = priceLists,
            ChangeKinds = CloudChangeService.Kinds,
            Shared = shared,
            Inheritance = inheritance,
        };
        // Serialized with the API JSON options, so the hash follows the same property naming as
        // the wire shape.
        var payloadHash = RequestHash.OfText(JsonSerializer.Serialize(hashed, ApiJson.Options));

        // Failed and Rejected documents drop out of every count; the database returns one count
        // per remaining status.
        var fiscalRows = await _db.FiscalDocuments.AsNoTracking()
            .Where(d => d.TenantId == s.TenantId && d.Mode == FiscalMode.Pral
                        && d.Status != FiscalStatus.Failed && d.Status != FiscalStatus.Rejected)
            .GroupBy(d => d.Status)
            .Select(g => new { Status = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        var queuedLive = fiscalRows.Where(c => c.Status is FiscalStatus.Pending or FiscalStatus.Retrying).Sum(c => c.Count);
        var heldLive = fiscalRows.Where(c => c.Status is FiscalStatus.UnknownOutcome).Sum(c => c.Count);
        // Portable is whatever is neither queued nor held. Example: 5 Pending, 2 Retrying, 1
        // UnknownOutcome and 10 others give queued 7, held 1, portable 10 and queue term "10/7/1".
        var portableDocs = fiscalRows.Sum(c => c.Count) - queuedLive - heldLive;
        var documents = new { Portable = portableDocs, Queued = queuedLive, Held = heldLive };

        // The document counts ride the payload and the queue term, not the hash.
        var queue = $"{portableDocs}/{queuedLive}/{heldLive}";
        // Opening hours and business day each subtract one. Example: receipt 2, business 3, fiscal
        // 0, hours 1 and day 1 sum to 5.
        var versions = s.ReceiptVersion + s.BusinessVersion + fiscal.Version
            + (s.OpeningHoursVersion - 1) + (s.BusinessDayVersion - 1);
        // Mirrors the hashed object, but adds ProfileVersion and nests the document counts inside
        // Fiscal.
        return new(new
        {
            hashed.StoreBranchId,
            hashed.BranchCode,
            s.ProfileVersion,
            hashed.Receipt,
            hashed.Business,
            Fiscal = new
            {
                fiscal.Enabled,
                fiscal.Connection,
                fiscal.Environment,
                fiscal.PosId,
                fiscal.HasToken,
                fiscal.Ntn,
                fiscal.Strn,
                fiscal.PosFee,
                fiscal.DefaultPctCode,
                fiscal.Version,
                Documents = documents,
            },
            hashed.PriceLists,
            hashed.ChangeKinds,
            hashed.Shared,
            hashed.Inheritance,
        }, payloadHash, queue, versions);
    }
}
