using PriveLio.Application.Licensing;
using PriveLio.Application.Payments;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>Connects this single-branch store to PriveLio Cloud: registration, polling, outbound and inbound.</summary>
public sealed partial class CloudSyncService(
    IStoreDb db,
    UnitOfWork uow,
    ICloudClient cloud,
    ISecretProtector secrets,
    Audit audit,
    SyncGate gate,
    SyncOptions options,
    IClock clock,
    CloudChangeService changes,
    Catalog.CatalogService catalog,
    Settings.SettingsSnapshots settingsSnapshots,
    Licensing.ILicenceTerms licence,
    StaffSnapshots staffSnapshots,
    AlertSnapshots alertSnapshots,
    SyncSignal signal,
    Payments.GatewayNoticeService notices,
    GatewaySnapshots gatewaySnapshots,
    SettingsInheritanceService inheritance,
    CloudSnapshotMemory snapshotMemory,
    LedgerDaySummaries ledgerSummaries)
{
    /// <summary>The word a person types to confirm unpairing.</summary>
    public const string UnpairWord = "UNPAIR";

    /// <summary>What this edition sends to PriveLio Cloud, said in every place sync is switched off: nothing is
    /// sending, and the reason is that this edition does not include it.</summary>
    public const string OfflineEditionDetail =
        "Offline edition: this store checks its licence with PriveLio Cloud when it is online, but does not send " +
        "sales, stock or other business data.";

    /// <summary>How often PriveLio Cloud is asked again while the cloud plan has ended, so syncing resumes on its own
    /// once the plan has been renewed.</summary>
    public static readonly TimeSpan CloudEndedRecheck = TimeSpan.FromMinutes(5);

    /// <summary>Pairs this store PC with PriveLio Cloud using a short-lived code from the cloud.</summary>
    public async Task<CloudStatusDto> PairAsync(Actor actor, PairStoreRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        if (!Uri.TryCreate(r.CloudUrl?.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps && !url.IsLoopback)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["cloudUrl"] = "Use the https:// address of PriveLio Cloud." });
        }

        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == settings.BranchId, ct);
        var device = await db.Devices.AsNoTracking().SingleAsync(d => d.Id == settings.StoreHostDeviceId, ct);

        var response = await cloud.PairAsync(url, new CloudPairRequest(
            r.PairingCode?.Trim() ?? string.Empty,
            settings.TenantId,
            settings.BranchId,
            branch.Code,
            branch.Name,
            device.Id, device.Name,
            settings.AuthorityEpoch), ct);

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            s.CloudUrl = url.ToString();
            s.CloudTenantId = response.CloudTenantId;
            s.CloudBranchId = response.CloudBranchId;
            s.DeviceTokenProtected = secrets.Protect(response.DeviceToken);
            s.CloudPairedAtUtc = clock.UtcNow;
            s.CloudUnpairedAtUtc = null;
            s.CloudLastContiguousSequence = response.LastContiguousSequence;
            s.LastSyncError = null;

            // Restored from a backup: this store takes over from the highest sequence the cloud holds.
            if (s.RestoredAtUtc is not null)
            {
                await HandOverAsync(s, Math.Max(response.LastContiguousSequence, response.HighestSequence ?? 0), ct);
                audit.Record(actor, actor.TenantId, "cloud.handover", "store_settings", s.TenantId,
                    null, new { s.AuthorityEpoch, s.OutboxSequenceFloor });
                s.RestoredAtUtc = null;
            }

            audit.Record(actor, actor.TenantId, "cloud.pair", "store_settings", s.TenantId,
                null, new { s.CloudUrl, s.CloudTenantId, s.CloudBranchId });
            return true;
        }, ct);
        return await StatusAsync(ct);
    }

    /// <summary>Takes over after a restore: numbers and queued records continue after everything the cloud already
    /// holds (<paramref name="cloudHighest"/>), so two different sales never share one number.</summary>
    async Task HandOverAsync(StoreSettings s, long cloudHighest, CancellationToken ct)
    {
        s.OutboxSequenceFloor = Math.Max(s.OutboxSequenceFloor, cloudHighest);

        // Every number series moves past what the cloud had already seen beyond the backup; done once per restore.
        if (!s.NumbersAdvancedOnRestore && s.RestoredOutboxMax is { } backupOutbox && cloudHighest > backupOutbox)
        {
            var gap = cloudHighest - backupOutbox;
            await db.NumberSeries.ExecuteUpdateAsync(u => u.SetProperty(n => n.NextValue, n => n.NextValue + gap), ct);
            s.NumberCarry += gap;
            s.NumberCarryThrough = clock.BusinessDate(clock.UtcNow);
            s.NumbersAdvancedOnRestore = true;
        }

        // Records still waiting to be sent from an earlier authority are re-stamped with the current one.
        var batch = await db.OutboxEvents
            .Where(e => e.BranchId == s.BranchId && (e.Status == OutboxStatus.Pending || e.Status == OutboxStatus.Sent))
            .OrderBy(e => e.Sequence)
            .ToListAsync(ct);
        var fromBackup = batch.Where(e => e.AuthorityEpoch < s.AuthorityEpoch).Select(e => e.Id).ToHashSet();
        foreach (var e in batch.Where(e => fromBackup.Contains(e.Id))) e.AuthorityEpoch = s.AuthorityEpoch;

        // The other waiting records are renumbered past the cloud's record when the cloud already holds their numbers.
        var renumber = batch.Where(e => !fromBackup.Contains(e.Id)).ToList();
        if (!renumber.Any(e => e.Sequence <= cloudHighest)) return;

        // Negated first so the renumbering below cannot collide with a number another row holds.
        var ids = renumber.Select(e => e.Id).ToList();
        var backupTop = await db.OutboxEvents.Where(e => e.BranchId == s.BranchId && !ids.Contains(e.Id)).MaxAsync(e => (long?)e.Sequence, ct) ?? 0;
        var top = Math.Max(cloudHighest, backupTop);
        foreach (var e in renumber) e.Sequence = -e.Sequence;
        await db.SaveChangesAsync(ct);
        foreach (var e in renumber) e.Sequence = ++top;
    }

    /// <summary>One sync round, run by the background loop. Login stays local if this fails.</summary>
    public async Task<SyncResultDto> SyncOnceAsync(CancellationToken ct)
    {
        await gate.Lock.WaitAsync(ct);
        try
        {
            var settings = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
            if (settings is not null && SyncPause.PausedNow(settings, clock.UtcNow))
                return new SyncResultDto(0, 0, 0, settings.CloudLastContiguousSequence, "paused",
                    PausedDetail(settings, clock.UtcNow), 0);
            if (settings is not null && settings.IsPaired)
            {
                // What this edition of this store is entitled to send, read from the grant the store holds.
                var grant = await licence.CurrentGrantAsync(ct);
                if (grant is null && settings.EntitlementCheckedAtUtc is null && settings.EntitlementError is null)
                {
                    await licence.RefreshAsync(ct);
                    grant = await licence.CurrentGrantAsync(ct);
                }
                // The cloud plan has ended: ask again now and then, so syncing resumes once it is renewed.
                if (grant is not null && !grant.SyncsToCloud(LicenceNow(settings, grant)) && grant.HasCloudAddon
                    && (settings.EntitlementCheckedAtUtc is not { } checkedAt || clock.UtcNow - checkedAt >= CloudEndedRecheck))
                {
                    await licence.RefreshAsync(ct);
                    grant = await licence.CurrentGrantAsync(ct);
                    settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
                }
                if (grant is not null && !grant.SyncsToCloud(LicenceNow(settings, grant)))
                    return grant.HasCloudAddon
                        ? new SyncResultDto(0, 0, 0, settings.CloudLastContiguousSequence, "cloud_expired",
                            LicencePolicy.CloudAddonDetail(grant, LicenceNow(settings, grant), clock), 0)
                        : new SyncResultDto(0, 0, 0, settings.CloudLastContiguousSequence, "licence_only", OfflineEditionDetail, 0);
            }

            await PublishCatalogOnceAsync(ct);      // first contact after pairing sends the catalogue once
            await PublishSettingsIfChangedAsync(ct);
            await PublishSnapshotsAsync(ct);
            var sent = await PushBatchAsync(ct);
            if (sent.State == "not_connected") return sent;
            var (received, pullError) = await PullAsync(ct);
            var gatewayError = await PullGatewayNoticesAsync(ct);
            pullError ??= gatewayError;
            var resending = sent.State == "connected" && await ResendRoundAsync(ct); // one page of a "send everything again", if one is running
            return pullError is null
                ? sent with { Received = received, Resending = resending }
                : sent with { Received = received, State = "error", Detail = sent.Detail ?? pullError, Resending = resending };
        }
        finally
        {
            gate.Lock.Release();
        }
    }

    async Task PublishCatalogOnceAsync(CancellationToken ct)
    {
        var s = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (s is null || !s.IsPaired || s.CatalogPublishedAtUtc is not null) return;
        await uow.WriteAsync(async () =>
        {
            var store = await db.StoreSettings.SingleAsync(ct);
            var queued = await catalog.QueueCatalogSnapshotAsync(CloudChangeService.CloudActor(store, null), ct);
            store.CatalogPublishedAtUtc = clock.UtcNow;
            audit.Record(null, store.TenantId, "cloud.catalog_published", "store_settings", store.TenantId, null,
                new { queued });
            return true;
        }, ct);
    }

    /// <summary>A settings snapshot goes up once after pairing and after every change.</summary>
    async Task PublishSettingsIfChangedAsync(CancellationToken ct)
    {
        if ((await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct))?.IsPaired == true)
            await inheritance.RefreshAsync(ct);
        if (!await settingsSnapshots.NeedsSnapshotAsync(ct)) return;
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            await settingsSnapshots.QueueAsync(CloudChangeService.CloudActor(s, null), ct);
            return true;
        }, ct);
    }

    /// <summary>Staff, alert, gateway and ledger-day snapshots go up while they differ from what was last sent.</summary>
    async Task PublishSnapshotsAsync(CancellationToken ct)
    {
        // Each feed on its own: one feed's failure must not skip the others.
        foreach (var publish in new Func<CancellationToken, Task<bool>>[]
            { staffSnapshots.PublishIfChangedAsync, alertSnapshots.PublishIfChangedAsync, gatewaySnapshots.PublishIfChangedAsync,
              async c => await ledgerSummaries.PublishIfChangedAsync(c, false) > 0 })
        {
            try { await publish(ct); }
            catch (Exception ex) when (ex is not OperationCanceledException) { }   // the next round tries again
        }
    }

    /// <summary>Inbound pull: applies changes queued by PriveLio Cloud, then reports the outcome of earlier changes.</summary>
    async Task<(int Received, string? Error)> PullAsync(CancellationToken ct)
    {
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        // Nothing is applied while an interrupted restore is unfinished.
        if (s.RestoreFinishPending) return (0, null);
        var url = new Uri(s.CloudUrl!);
        var token = secrets.Unprotect(s.DeviceTokenProtected);

        var received = 0;
        try
        {
            var response = await cloud.PullAsync(url, token, s.CloudPullSequence, 100, ct);
            foreach (var change in response.Changes.OrderBy(c => c.Sequence))
            {
                await changes.ReceiveAsync(change, ct);
                received++;
            }

            await uow.WriteAsync(async () =>
            {
                var st = await db.StoreSettings.SingleAsync(ct);
                st.CloudPullSequence = Math.Max(st.CloudPullSequence, response.Changes.Select(c => c.Sequence).DefaultIfEmpty(0).Max());
                var known = await db.PeerBranches.ToDictionaryAsync(b => b.CloudBranchId, ct);
                foreach (var dto in response.Branches.Where(b => b.StoreBranchId != st.BranchId))
                {
                    if (!known.TryGetValue(dto.CloudBranchId, out var branch))
                    {
                        branch = new PeerBranch { CloudBranchId = dto.CloudBranchId };
                        db.PeerBranches.Add(branch);
                    }
                    branch.StoreBranchId = dto.StoreBranchId;
                    branch.Code = dto.Code;
                    branch.Name = dto.Name;
                    branch.UpdatedAtUtc = clock.UtcNow;
                }
                return true;
            }, ct);

            var unreported = await changes.UnreportedAsync(ct);
            if (unreported.Count > 0)
            {
                await cloud.ReportAsync(url, token, new SyncResultsRequest(unreported), ct);
                await changes.MarkReportedAsync(unreported.Select(r => r.ChangeId).ToList(), clock.UtcNow, ct);
            }

            return (received, null);
        }
        catch (Exception ex) when (ex is CloudUnreachableException or CloudRefusedException)
        {
            var refused = ex as CloudRefusedException;
            var detail = refused is not null
                ? $"Changes from PriveLio Cloud were not fetched: {refused.Message} ({refused.Code})"
                : "Changes from PriveLio Cloud were not fetched; they are fetched at the next sync.";
            await uow.WriteAsync(async () =>
            {
                var st = await db.StoreSettings.SingleAsync(ct);
                st.LastSyncError = detail;
                return true;
            }, ct);
            return (received, detail);
        }
    }

    /// <summary>Everything this PC has queued for PriveLio Cloud, newest first, optionally filtered by status.</summary>
    public async Task<IReadOnlyList<OutboxEventDto>> EventsAsync(Actor actor, string? status, int take, CancellationToken ct)
    {
        actor.Require("store.configure");
        IQueryable<OutboxEvent> q = db.OutboxEvents.AsNoTracking();
        q = status switch
        {
            null or "" => q,
            "pending" => q.Where(e => e.Status == OutboxStatus.Pending || e.Status == OutboxStatus.Sent),
            "dead_letter" => q.Where(e => e.Status == OutboxStatus.DeadLetter),
            "acknowledged" => q.Where(e => e.Status == OutboxStatus.Acknowledged),
            _ => throw new DomainException("validation.failed", "Unknown event status.",
                new Dictionary<string, object> { ["status"] = "Use pending, dead_letter or acknowledged." }),
        };
        var rows = await q.OrderByDescending(e => e.Sequence).Take(Math.Clamp(take, 1, 500)).ToListAsync(ct);
        return rows.Select(e => new OutboxEventDto(e.Id, e.Sequence, e.EventType, e.AggregateType, e.AggregateId,
                e.Status switch { OutboxStatus.Acknowledged => "acknowledged", OutboxStatus.DeadLetter => "dead_letter", _ => "pending" },
                e.Attempts, e.LastError, e.OccurredAtUtc, e.AcknowledgedAtUtc)).ToList();
    }

    /// <summary>Outbound push: ships the next batch of contiguous, unacknowledged local events.</summary>
    async Task<SyncResultDto> PushBatchAsync(CancellationToken ct)
    {
        var settings = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (settings is null || !settings.IsPaired)
            return new SyncResultDto(0, 0, 0, 0, "not_connected", "This store is not paired with PriveLio Cloud.", 0);

        var pending = await db.OutboxEvents.AsNoTracking()
            .Where(e => e.Status == OutboxStatus.Pending || e.Status == OutboxStatus.Sent)
            .OrderBy(e => e.Sequence)
            .Take(options.BatchSize)
            .ToListAsync(ct);

        var request = new SyncPushRequest(
            settings.BranchId,
            settings.AuthorityEpoch,
            pending.Select(ToDto).ToList(),
            await DeviceReportAsync(pending, ct));  // carried on every push
        SyncPushResponse response;
        try
        {
            response = await cloud.PushAsync(new Uri(settings.CloudUrl!), secrets.Unprotect(settings.DeviceTokenProtected), request, ct);
        }
        catch (Exception ex) when (ex is CloudUnreachableException or CloudRefusedException)
        {
            // The licence changed between rounds: the refusal refreshes the cached grant, so the next round stops on it.
            if (ex is CloudRefusedException { Code: "sync.offline_edition" or "sync.cloud_addon_expired" })
                await licence.RefreshAsync(ct);

            // Cloud is down or slow: records stay queued and are retried after connectivity returns.
            var detail = ex is CloudRefusedException refused ? $"{refused.Message} ({refused.Code})" : "PriveLio Cloud did not answer; events are kept and retried.";
            await uow.WriteAsync(async () =>
            {
                var st = await db.StoreSettings.SingleAsync(ct);
                st.LastSyncError = detail;
                var ids = pending.Select(e => e.Id).ToList();
                foreach (var e in await db.OutboxEvents.Where(x => ids.Contains(x.Id)).ToListAsync(ct))
                {
                    e.Attempts++;
                    e.LastError = detail;
                }
                return true;
            }, ct);
            return new SyncResultDto(pending.Count, 0, 0, settings.CloudLastContiguousSequence, "error", detail, 0);
        }

        var acknowledged = response.Accepted.Concat(response.Duplicates).ToHashSet();
        var rejected = response.Rejected.ToDictionary(r => r.EventId);
        await uow.WriteAsync(async () =>
        {
            var now = clock.UtcNow;
            var ids = pending.Select(e => e.Id).ToList();
            foreach (var e in await db.OutboxEvents.Where(x => ids.Contains(x.Id)).ToListAsync(ct))
            {
                e.Attempts++;
                if (acknowledged.Contains(e.Id))
                {
                    e.Status = OutboxStatus.Acknowledged;
                    e.AcknowledgedAtUtc = now;
                    e.LastError = null;
                }
                else if (rejected.TryGetValue(e.Id, out var r))
                {
                    // A refused record no longer waits; it stays on this PC as a dead letter.
                    e.Status = OutboxStatus.DeadLetter;
                    e.LastError = r.Code + ": " + r.Message;
                }
            }
            var st = await db.StoreSettings.SingleAsync(ct);
            st.LastSyncAtUtc = now;
            st.LastSyncError = rejected.Count > 0 ? $"{rejected.Count} event(s) refused by the cloud; see Sync & FBR." : null;
            st.CloudLastContiguousSequence = response.LastContiguousSequence;
            return true;
        }, ct);

        return new SyncResultDto(pending.Count, acknowledged.Count, rejected.Count, response.LastContiguousSequence,
            rejected.Count > 0 ? "error" : "connected", rejected.Count > 0 ? $"{rejected.Count} event(s) refused." : null, 0);
    }

    /// <summary>What PriveLio Cloud is shown about this PC, carried on every push: how many records still wait behind
    /// this batch and since when, and how many were refused, with the oldest refusal.</summary>
    async Task<SyncDeviceReport> DeviceReportAsync(IReadOnlyList<OutboxEvent> batch, CancellationToken ct)
    {
        var last = batch.Count != 0 ? batch[^1].Sequence : long.MinValue;
        var waiting = db.OutboxEvents.AsNoTracking()
            .Where(e => (e.Status == OutboxStatus.Pending || e.Status == OutboxStatus.Sent) && e.Sequence > last);
        var waitingCount = await waiting.CountAsync(ct);
        DateTime? oldestWaiting = waitingCount == 0
            ? null
            : await waiting.OrderBy(e => e.Sequence).Select(e => (DateTime?)e.OccurredAtUtc).FirstOrDefaultAsync(ct);

        var refused = db.OutboxEvents.AsNoTracking().Where(e => e.Status == OutboxStatus.DeadLetter);
        var refusedCount = await refused.CountAsync(ct);
        var first = refusedCount == 0
            ? null
            : await refused.OrderBy(e => e.Sequence)
                .Select(e => new { e.OccurredAtUtc, e.EventType, e.Sequence, e.LastError })
                .FirstOrDefaultAsync(ct);
        var refusedDetail = first?.LastError is { Length: > 0 } t ? t[..Math.Min(t.Length, 500)] : null;

        return new SyncDeviceReport(waitingCount, oldestWaiting, refusedCount,
            first?.OccurredAtUtc, first?.EventType, first?.Sequence, refusedDetail);
    }

    static SyncEventDto ToDto(OutboxEvent e) => new(e.Id, e.TenantId, e.BranchId, e.DeviceId, e.Sequence,
        e.EventType, e.SchemaVersion, e.AggregateType, e.AggregateId, e.AggregateVersion, e.AuthorityEpoch,
        e.CorrelationId, e.PayloadJson, e.PayloadHash, e.OccurredAtUtc);

    /// <summary>Connection status for the UI and the system status page.</summary>
    public async Task<CloudStatusDto> StatusAsync(CancellationToken ct)
    {
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var pending = await db.OutboxEvents.CountAsync(e => e.Status == OutboxStatus.Pending || e.Status == OutboxStatus.Sent, ct);
        var dead = await db.OutboxEvents.CountAsync(e => e.Status == OutboxStatus.DeadLetter, ct);
        var grant = await licence.CurrentGrantAsync(ct);
        return Describe(s, pending, dead, options, clock, grant);
    }

    /// <summary>The instant the licence is judged at, guarded against a clock set back.</summary>
    DateTime LicenceNow(StoreSettings s, Licensing.GrantPayload grant) => LicenceNow(s, grant, clock);
    static DateTime LicenceNow(StoreSettings s, Licensing.GrantPayload grant, IClock clock)
        => LicencePolicy.EffectiveNow(clock.UtcNow, s.LicenceClockHighWaterUtc, grant);

    /// <summary>The status read by every cloud-sync surface, with the licence-only and cloud-expired wording taken
    /// from the grant this store holds.</summary>
    public static CloudStatusDto Describe(StoreSettings s, int pending, int dead, SyncOptions options, IClock clock,
        Licensing.GrantPayload? grant)
    {
        var nowUtc = grant is null ? clock.UtcNow : LicenceNow(s, grant, clock);
        return Describe(s, pending, dead, options, clock,
            grant is { IsOfflineEdition: true } || (grant?.HasCloudAddon ?? false),
            grant is null ? null : LicencePolicy.CloudAddonDetail(grant, nowUtc, clock),
            grant?.SyncsToCloud(nowUtc) ?? false);
    }

    /// <summary>The status from the licence switches: <c>licenceOnly</c> together with not <c>syncs</c> means nothing
    /// is sent — the offline edition, or the cloud add-on not covering this moment, in which case
    /// <c>cloudAddonDetail</c> says why.</summary>
    public static CloudStatusDto Describe(StoreSettings s, int pending, int dead, SyncOptions options, IClock clock,
        bool licenceOnly = false, string? cloudAddonDetail = null, bool syncs = false)
    {
        // Paused either by the daily hours or by hand; only a pause by hand carries who and when.
        var paused = SyncPause.PausedNow(s, clock.UtcNow);
        var byHand = paused && s.SyncPaused;
        if (!s.IsPaired)
            return WithPause(new CloudStatusDto("not_connected", null, pending, dead, null, null, false, null,
                null, null, null));
        // Nothing reaches PriveLio Cloud: the licence is only checked, or the cloud add-on does not cover now.
        if (licenceOnly && !syncs)
            return WithPause(cloudAddonDetail is null
                    ? new CloudStatusDto("licence_only", s.LastSyncAtUtc, pending, dead, s.CloudUrl, OfflineEditionDetail, false, null, null, null, null)
                    : new CloudStatusDto("cloud_expired", s.LastSyncAtUtc, pending, dead, s.CloudUrl, cloudAddonDetail, false, null, null, null, null));
        if (paused)
            return WithPause(new CloudStatusDto(
                "paused", s.LastSyncAtUtc, pending, dead, s.CloudUrl, PausedDetail(s, clock.UtcNow), false, null,
                null, null, null));

        var state = s.LastSyncError is not null ? "error"
            : s.LastSyncAtUtc is not null && clock.UtcNow - s.LastSyncAtUtc <= options.StaleAfter ? "connected" : "stale";
        var status = state;
        var detail = s.LastSyncError
                     ?? (dead > 0 ? RefusedDetail(dead) : null);
        return WithPause(new CloudStatusDto(status, s.LastSyncAtUtc, pending, dead, s.CloudUrl, detail, false, null, null, null, null));

        // The pause, unpairing and resend state filled in on every status.
        CloudStatusDto WithPause(CloudStatusDto c) => c with
        {
            Paused = paused,
            PausedAtUtc = byHand ? s.SyncPausedAtUtc : null,
            PausedBy = byHand ? s.SyncPausedBy : null,
            UnpairedAtUtc = s.IsPaired ? null : s.CloudUnpairedAtUtc,
            Resend = ResendOf(s),
            PausedUntilUtc = SyncPause.UntilUtc(s, clock.UtcNow),
        };
    }

    /// <summary>The wording for records PriveLio Cloud refused, shared by every screen that shows their count.</summary>
    public static string RefusedDetail(int dead) => $"{dead} {(dead == 1 ? "record was" : "records were")} refused by PriveLio Cloud "
        + $"and {(dead == 1 ? "is" : "are")} not in its figures. "
        + "They stay on this PC: see Sync & FBR › Refused records, and send them again after a PriveLio update, or contact PriveLio support.";

    /// <summary>The words shown in Sync &amp; FBR (and handed to tray and system status) while sync is paused,
    /// by hand or by the daily hours.</summary>
    public static string PausedDetail(StoreSettings s, DateTime nowUtc)
        => s.SyncPaused || !SyncPause.ScheduledNow(s, nowUtc) ? PausedDetail(s) : SyncPause.ScheduledDetail(s, nowUtc);

    /// <summary>The words shown in Sync &amp; FBR (and handed to tray and system status) while sync is paused:
    /// who paused it, when, and what that means for this store PC's records.</summary>
    public static string PausedDetail(StoreSettings s)
    {
        var by = s.SyncPausedBy is { Length: > 0 } n ? " by " + n : string.Empty;
        var at = s.SyncPausedAtUtc is { } u
            ? $" on {TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(u, DateTimeKind.Utc),
                SystemClock.Karachi):dd-MM-yyyy HH:mm}" : string.Empty;
        return $"Sync was paused{by}{at}. Nothing is sent to PriveLio Cloud until it is resumed; "
            + "records wait safely on the store PC.";
    }

    /// <summary>Both switches and the daily hours with their version.</summary>
    public static SyncSettingsDto SyncSettingsOf(StoreSettings s, DateTime nowUtc) => new(
        s.SyncPaused, s.SyncPaused ? s.SyncPausedAtUtc : null, s.SyncPaused ? s.SyncPausedBy : null, s.SyncSettingsVersion,
        SyncPause.ScheduleOf(s), SyncPause.PausedNow(s, nowUtc), SyncPause.UntilUtc(s, nowUtc),
        s.SyncScheduleOn && s.SyncResumedUntilUtc > nowUtc ? s.SyncResumedUntilUtc : null);

    public async Task<SyncSettingsDto> SyncSettingsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return SyncSettingsOf(await db.StoreSettings.AsNoTracking().SingleAsync(ct), clock.UtcNow);
    }

    public async Task<SyncSettingsDto> SaveSyncSettingsAsync(Actor actor, SaveSyncSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // A body without a schedule leaves the daily hours alone.
        int? from = null, to = null;
        if (r.Schedule is { } sc)
        {
            var bad = new Dictionary<string, object>();
            if ((from = SyncPause.Minute(sc.From)) is null) bad["from"] = "Enter the time sync pauses, such as 09:00 (Pakistan time).";
            if ((to = SyncPause.Minute(sc.To)) is null) bad["to"] = "Enter the time sync resumes, such as 21:00 (Pakistan time).";
            else if (from is not null && from == to) bad["to"] = "Sync must resume at another time than it pauses.";
            if (bad.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", bad);
        }
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            ProductSettingsService.Expect(s.SyncSettingsVersion, r.ExpectedVersion);
            var now = clock.UtcNow;
            var withHours = r.Schedule is not null || s.SyncScheduleOn;
            var before = SyncSettingsBody();
            if (s.SyncPaused != r.Paused)
            {
                s.SyncPaused = r.Paused;
                s.SyncPausedAtUtc = r.Paused ? now : null;
                s.SyncPausedBy = r.Paused ? actor.StaffName : null;
            }
            if (r.Schedule is { } h)
            {
                s.SyncScheduleOn = h.On;
                s.SyncPauseFromMinute = from!.Value;
                s.SyncPauseToMinute = to!.Value;
                s.SyncResumedUntilUtc = null;   // the new hours apply from the next loop pass
            }
            else if (r.Paused)
            {
                s.SyncResumedUntilUtc = null;   // a pause by hand supersedes an early resume
            }
            else if (SyncPause.ScheduledNow(s, now))
            {
                // resumed early: the early resume stands until the scheduled window comes around again
                s.SyncResumedUntilUtc = SyncPause.HoursEndUtc(now, s.SyncPauseFromMinute, s.SyncPauseToMinute);
            }
            s.SyncSettingsVersion++;
            audit.Record(actor, actor.TenantId, "settings.sync", "store_settings", s.TenantId,
                before, SyncSettingsBody());
            // Sync running again: wake the loop once the change is committed.
            if (!SyncPause.PausedNow(s, now)) uow.AfterCommit(signal.NetworkChanged);
            return true;

            // The audited body: the pause switch, and the daily hours when they are in play.
            object SyncSettingsBody()
            {
                if (!withHours) return new { s.SyncPaused };
                return new { s.SyncPaused, SyncPausedFrom = s.SyncScheduleOn ? SyncPause.Words(s) : "off", s.SyncResumedUntilUtc };
            }
        }, ct);
        return await SyncSettingsAsync(actor, ct);
    }

    /// <summary>Unpairs this store PC from PriveLio Cloud. Refused while any record still waits to be sent; the local
    /// pairing is removed even when the cloud cannot be told.</summary>
    public async Task<UnpairResultDto> UnpairAsync(Actor actor, UnpairCloudRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        actor.Require("account.manage");
        if (!string.Equals(r.Confirm?.Trim(), UnpairWord, StringComparison.OrdinalIgnoreCase))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["confirm"] = "Type UNPAIR to confirm." });

        // Under the same gate as the sync rounds.
        await gate.Lock.WaitAsync(ct);
        try
        {
            // Step 1, one transaction on this PC: refuse when anything is still waiting, remove the local pairing otherwise.
            var (url, token, dead) = await uow.WriteAsync(async () =>
            {
                var s = await db.StoreSettings.SingleAsync(ct);
                if (!s.IsPaired)
                    throw new ConflictException("cloud.not_paired", "This store PC is not paired with PriveLio Cloud.", null);
                var pending = await db.OutboxEvents.CountAsync(e => e.Status == OutboxStatus.Pending || e.Status == OutboxStatus.Sent, ct);
                if (pending > 0)
                    throw new ConflictException("cloud.unpair_pending", $"{pending} {(pending == 1 ? "record is" : "records are")} still waiting to go to PriveLio Cloud, and would not reach it after unpairing. "
                            + (s.SyncPaused ? "Resume sync, " : "") + "Sync now and unpair once nothing is waiting (the count on this page shows 0).",
                        new Dictionary<string, object> { ["pending"] = pending, ["paused"] = s.SyncPaused });
                var dead = await db.OutboxEvents.CountAsync(e => e.Status == OutboxStatus.DeadLetter, ct);
                var url = new Uri(s.CloudUrl!);
                var token = secrets.Unprotect(s.DeviceTokenProtected);   // captured BEFORE the erase below
                s.DeviceTokenProtected = null;
                s.CloudPairedAtUtc = null;
                s.CloudUnpairedAtUtc = clock.UtcNow;
                s.LastSyncError = null;
                s.SyncPaused = false;
                s.SyncPausedAtUtc = null;
                s.SyncPausedBy = null;
                audit.Record(actor, actor.TenantId, "cloud.unpair", "store_settings", s.TenantId,
                    new { s.CloudUrl, Paired = true }, new { s.CloudUrl, Paired = false, DeadLettersKept = dead });
                return (url, token, dead);
            }, ct);

            // Step 2: tell PriveLio Cloud it forgot this store PC.
            bool told = true;
            try
            {
                await cloud.UnpairAsync(url, token, ct);
            }
            catch (Exception ex) when (ex is CloudUnreachableException or CloudRefusedException)
            {
                told = false;   // the local pairing is already gone
            }

            var detail = told
                ? "Unpaired: PriveLio Cloud no longer takes this PC's records, and its portal shows it as unpaired."
                : "Unpaired on this PC. PriveLio Cloud did not answer, so its portal still lists this PC until it is revoked there; this PC will not use that pairing again.";
            detail += " Everything stays on this PC." + (dead > 0 ? $" The {dead} refused {(dead == 1 ? "record stays" : "records stay")} here as well." : "")
                + " Pair again with a new code to carry on.";
            return new UnpairResultDto(told, detail, await StatusAsync(ct));
        }
        finally
        {
            gate.Lock.Release();
        }
    }

    /// <summary>Puts refused records back on the queue so a repaired record can be sent to PriveLio Cloud again.</summary>
    public async Task<RetryDeadLettersDto> RetryDeadLettersAsync(Actor actor, RetryDeadLettersRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        HashSet<Guid>? ids = r.EventIds is { Count: > 0 } given ? [.. given] : null;
        var retried = await uow.WriteAsync(async () =>
        {
            var dead = await db.OutboxEvents.Where(e => e.Status == OutboxStatus.DeadLetter).OrderBy(e => e.Sequence).ToListAsync(ct);
            var chosen = dead.Where(e => ids is null || ids.Contains(e.Id)).ToList();
            // an id the store's queue does not hold as a dead letter is a bad request, not a silent partial retry
            if (ids is not null && chosen.Count != ids.Count)
                throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object> { ["eventIds"] = "Some of these records are not refused records of this store (reload the page)." });
            foreach (var e in chosen) e.Status = OutboxStatus.Pending;   // keeps its number: cloud duplicate detection stays intact
            if (chosen.Count > 0)
            {
                var st = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
                audit.Record(actor, actor.TenantId, "cloud.events_retry", "store_settings", st.TenantId, null,
                    new { Count = chosen.Count, Sequences = string.Join(", ", chosen.Select(e => e.Sequence)) });
                uow.AfterCommit(signal.NetworkChanged);
            }
            return chosen.Count;
        }, ct);

        return new RetryDeadLettersDto(retried, await StatusAsync(ct));
    }

    /// <summary>Starts sending everything again: every acknowledged record of this branch up to the highest one, with
    /// the snapshots queued again in front. Nothing is sent in this command; the sync rounds carry the records.</summary>
    public async Task<CloudStatusDto> StartResendAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        actor.Require("account.manage");
        var grant = await licence.CurrentGrantAsync(ct);
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            if (!s.IsPaired)
                throw new ConflictException("cloud.not_paired", "This store PC is not paired with PriveLio Cloud.", null);
            if (s.RestoreFinishPending)
                throw new ConflictException("cloud.resend_restore_pending", "This store was restored from a backup and the restore is not finished. Finish it first (Settings › Backups › Finish the restore).", null);
            if (SyncPause.PausedNow(s, clock.UtcNow))
                throw new ConflictException("cloud.resend_paused", "Sync is paused. Resume it first, then send everything again.", null);
            if (grant is not null && !grant.SyncsToCloud(LicenceNow(s, grant)))
                throw new ConflictException("cloud.resend_not_in_plan",
                    "The plan does not include syncing to PriveLio Cloud now, so nothing can be sent. Selling goes on; records wait here until the cloud plan is renewed.", null);
            if (ResendOf(s) is { Active: true } current)
                throw new ConflictException("cloud.resend_running", $"Everything is already being sent again ({current.Sent:N0} of {current.Total:N0} records). It carries on by itself.", null);
            var acknowledged = db.OutboxEvents.Where(e => e.BranchId == s.BranchId && e.Status == OutboxStatus.Acknowledged);
            var until = await acknowledged.MaxAsync(e => (long?)e.Sequence, ct) ?? 0;
            var total = await acknowledged.CountAsync(e => e.Sequence <= until, ct);
            s.ResendId = Guid.NewGuid();
            s.ResendStartedAtUtc = clock.UtcNow;
            s.ResendStartedBy = actor.StaffName;
            s.ResendUntilSequence = until;
            s.ResendNextSequence = 1;
            s.ResendTotal = total;
            s.ResendSent = 0;
            s.ResendAccepted = 0;
            s.ResendKnown = 0;
            s.ResendConflicts = 0;
            s.ResendLastBatchAtUtc = null;
            s.ResendStopRequested = false;
            s.ResendFinishedAtUtc = null;
            s.ResendOutcome = null;
            s.ResendNote = null;
            s.CatalogPublishedAtUtc = null;   // the catalogue goes up again at the next round
            await settingsSnapshots.QueueAsync(CloudChangeService.CloudActor(s, null), ct);
            audit.Record(actor, actor.TenantId, "cloud.resend_started", "store_settings", s.TenantId,
                null, new { Total = s.ResendTotal, s.ResendUntilSequence, s.ResendId });
            uow.AfterCommit(() =>
            {
                foreach (var snapshot in new[] { "store.staff_snapshot", "store.alerts_snapshot", "store.gateway_snapshot" })
                    snapshotMemory.ForceNext(snapshot);
                signal.NetworkChanged();  // wake the send loop so a round runs now
            });
            return true;
        }, ct);
        return await StatusAsync(ct);
    }

    /// <summary>Marks the running resend to stop after its current page.</summary>
    public async Task<CloudStatusDto> StopResendAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        actor.Require("account.manage");
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            if (ResendOf(s) is not { State: "running" } current)
                throw new ConflictException("cloud.resend_not_running", "Nothing is being sent again now.", null);
            s.ResendStopRequested = true;
            audit.Record(actor, actor.TenantId, "cloud.resend_stopped", "store_settings", s.TenantId,
                null, new { current.Sent, current.Total, current.Id });
            uow.AfterCommit(signal.NetworkChanged);
            return true;
        }, ct);
        return await StatusAsync(ct);
    }

    /// <summary>Fetches the payment-gateway notices PriveLio Cloud relays, applies them, then reports their verdicts.</summary>
    async Task<string?> PullGatewayNoticesAsync(CancellationToken ct)
    {
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        if (s.RestoreFinishPending) return null;
        var url = new Uri(s.CloudUrl!);
        var token = secrets.Unprotect(s.DeviceTokenProtected);
        try
        {
            var response = await cloud.GatewayEventsAsync(url, token, s.GatewayEventCursor, 100, ct);
            var cursor = s.GatewayEventCursor;
            foreach (var e in response.Events.OrderBy(e => e.Sequence))
            {
                try { await notices.ReceiveAsync(s.TenantId, e, ct); }
                catch (DomainException ex)
                {
                    if (!await notices.KeepUnappliedAsync(s.TenantId, e, ex.Message, ct)) break;
                }
                cursor = e.Sequence;
            }
            if (cursor != s.GatewayEventCursor)
                await uow.WriteAsync(async () =>
                {
                    var st = await db.StoreSettings.SingleAsync(ct);
                    st.GatewayEventCursor = Math.Max(st.GatewayEventCursor, cursor);
                    return true;
                }, ct);

            var unreported = await notices.UnreportedAsync(ct);
            if (unreported.Count > 0)
            {
                await cloud.GatewayEventResultsAsync(url, token, new GatewayEventResultsRequest(unreported), ct);
                await notices.MarkReportedAsync(unreported.Select(r => r.EventId).ToList(), clock.UtcNow, ct);
            }
            return null;
        }
        catch (Exception ex) when (ex is CloudUnreachableException or CloudRefusedException)
        {
            return ex is CloudRefusedException refused
                ? $"Payment notices from PriveLio Cloud were not fetched: {refused.Message} ({refused.Code})"
                : "Payment notices from PriveLio Cloud were not fetched; they are fetched at the next sync.";
        }
    }

    /// <summary>Sends one page of a running "send everything again". True while more pages remain.</summary>
    async Task<bool> ResendRoundAsync(CancellationToken ct)
    {
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        if (ResendOf(s) is not { State: "running" or "stopping" } || s.ResendId is not { } id) return false;
        var stop = s.ResendStopRequested;
        var page = stop ? new List<OutboxEvent>() : await db.OutboxEvents.AsNoTracking()
            .Where(e => e.BranchId == s.BranchId && e.Status == OutboxStatus.Acknowledged
                        && e.Sequence >= s.ResendNextSequence && e.Sequence <= s.ResendUntilSequence)
            .OrderBy(e => e.Sequence)
            .Take(options.ResendBatchSize)
            .ToListAsync(ct);
        var final = !stop && page.Count < options.ResendBatchSize;
        CloudResendResponse? response = null;
        string? refusal = null;
        try
        {
            response = await cloud.ResendAsync(new Uri(s.CloudUrl!), secrets.Unprotect(s.DeviceTokenProtected),
                new CloudResendRequest(s.BranchId, s.AuthorityEpoch, id, s.ResendUntilSequence, s.ResendTotal,
                    page.Select(ToDto).ToList(), final, stop), ct);
        }
        catch (CloudUnreachableException) { return false; }   // the same page goes again at the next round
        catch (CloudRefusedException ex) { refusal = ex.Message; }

        await uow.WriteAsync(async () =>
        {
            var st = await db.StoreSettings.SingleAsync(ct);
            if (st.ResendId != id) return true;
            var now = clock.UtcNow;
            st.ResendLastBatchAtUtc = now;
            if (response is not null)
            {
                st.ResendSent += page.Count;
                st.ResendAccepted += response.Accepted.Count;
                st.ResendKnown += response.Known.Count;
                st.ResendConflicts += response.Conflicts.Count;
                if (page.Count > 0) st.ResendNextSequence = page[^1].Sequence + 1;
            }
            if (refusal is not null || final || stop)
            {
                st.ResendFinishedAtUtc = now;
                st.ResendOutcome = refusal is not null ? "failed" : stop ? "stopped" : "done";
                st.ResendNote = refusal;
            }
            return true;
        }, ct);
        return refusal is null && !final && !stop;
    }

    /// <summary>The running resend's progress (system status, Sync &amp; FBR).</summary>
    public static ResendStatusDto? ResendOf(StoreSettings s)
        => s.ResendId is { } id && s.ResendStartedAtUtc is { } started
            ? new(s.ResendFinishedAtUtc is null ? s.ResendStopRequested ? "stopping" : "running" : s.ResendOutcome ?? "done",
                id, started, s.ResendStartedBy, s.ResendTotal, s.ResendSent, s.ResendAccepted, s.ResendKnown, s.ResendConflicts,
                s.ResendFinishedAtUtc, s.ResendNote)
            : null;
}
