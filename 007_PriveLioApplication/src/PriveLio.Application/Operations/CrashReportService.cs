using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;

using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Operations;

/// <summary>
/// Owns crash reporting end to end: it takes what the recorder saw — from this PC and from tills
/// — keeps it on this Store Host, shows it in Settings, and sends as much of it as it still
/// needs to the cloud in small, bounded pieces.
///
/// Crash reports are not sales data: they are not acknowledged and deleted, they are kept
/// here as the record of what went wrong. That is why this has its own small transfer state.
/// </summary>
public sealed class CrashReportService
{
    /// <summary>How long a report is kept here and can still be useful to look at.</summary>
    public static readonly TimeSpan KeepFor = TimeSpan.FromDays(30);

    /// <summary>The most one batch may carry, so one message is a bounded, cheap thing.</summary>
    public const int MaxPerRequest = 20;

    /// <summary>
    /// Most rows this keeps. The screen never has to show, or this host ever hold, an unbounded
    /// number of problems; the oldest go first, and the problems that keep happening survive.
    /// </summary>
    public const int MaxRows = 500;

    private const string ThisPc = "This store PC";

    private IStoreDb db;
    private Posting.UnitOfWork uow;
    private CrashRecorder recorder;
    private CrashUploadState state;
    private CrashReportOptions options;
    private Sync.ICloudClient cloud;
    private Sync.ISecretProtector secrets;
    private Licensing.ILicenceTerms licence;
    private Posting.Audit audit;
    private IClock clock;

    public CrashReportService(
        IStoreDb db,
        Posting.UnitOfWork uow,
        CrashRecorder recorder,
        CrashUploadState state,
        CrashReportOptions options,
        Sync.ICloudClient cloud,
        Sync.ISecretProtector secrets,
        Licensing.ILicenceTerms licence,
        Posting.Audit audit,
        IClock clock)
    {
        this.db = db;
        this.uow = uow;
        this.recorder = recorder;
        this.state = state;
        this.options = options;
        this.cloud = cloud;
        this.secrets = secrets;
        this.licence = licence;
        this.audit = audit;
        this.clock = clock;
    }

    // ---- a till sends what it saw ------------------------------------------------------------

    /// <summary>
    /// A till or desktop reports what broke. This host keeps it and counts it together with
    /// whatever the other tills reported. Reports too old to matter are dropped without failing
    /// the batch; a malformed one fails it.
    /// </summary>
    public async Task<SubmitCrashReportsResponse> SubmitAsync(
        Actor actor, SubmitCrashReportsRequest? request, Guid? deviceId, CancellationToken ct)
    {
        actor.Require("crash.report");

        var reports = request?.Reports ?? Array.Empty<CrashReportInput>();
        if (reports.Count > MaxPerRequest || reports.Count == 0)
        {
            throw Invalid("reports", $"Send between 1 and {MaxPerRequest} crash reports at a time.");
        }

        var now = clock.UtcNow;
        var clean = new List<CrashReportInput>();
        for (var i = 0; i < reports.Count; i++)
        {
            var one = Sanitize(reports[i], now, out var rejection);
            if (one is not null)
            {
                clean.Add(one);
            }
            else if (rejection is not null)
            {
                throw Invalid($"reports[{i}]", rejection);
            }
        }

        await StoreAsync(clean, deviceId?.ToString() ?? "store", deviceId, ct);
        return new SubmitCrashReportsResponse(clean.Count);
    }

    // ---- this host records, and sends ---------------------------------------------------------

    /// <summary>
    /// What this host's own process hit is recorded the same way a till's is. Called on a
    /// schedule: a crash write never waits on the database.
    /// </summary>
    public async Task<int> FlushAsync(CancellationToken ct)
    {
        // Take the file first, then whatever is still in memory.
        var reports = CrashRecorder.Merge(recorder.TakePendingFile().Concat(recorder.Drain()));
        await StoreAsync(reports, "store", null, ct);
        return reports.Count;
    }

    // ---- what the Store Host shows ------------------------------------------------------------

    public async Task<CrashReportsDto> ListAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");

        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var sending = await SendingAsync(settings, ct);

        return new CrashReportsDto(
            settings.CrashReportsSend,
            settings.CrashReportsVersion,
            sending,
            Explain(sending),
            state.LastSentAtUtc,
            state.LastError,
            await RecentAsync(100, settings, sending, ct));
    }

    /// <summary>The switch lives with the rest of this host's settings, on the single versioned row.</summary>
    public async Task<CrashReportsDto> SaveSettingsAsync(
        Actor actor, SaveCrashReportSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");

        await uow.WriteAsync(async () =>
        {
            var settings = await db.StoreSettings.SingleAsync(ct);
            if (settings.CrashReportsVersion != r.ExpectedVersion)
            {
                throw new ConflictException(
                    "concurrency.version_mismatch",
                    "This setting was changed by someone else. Reload and try again.",
                    new Dictionary<string, object?>
                    {
                        ["expected"] = r.ExpectedVersion,
                        ["current"] = settings.CrashReportsVersion,
                    });
            }

            if (settings.CrashReportsSend != r.SendEnabled)
            {
                audit.Record(
                    actor, actor.TenantId, "settings.crash_reports", "store_settings", settings.TenantId,
                    new { send = settings.CrashReportsSend }, new { send = r.SendEnabled }, null);
                settings.CrashReportsSend = r.SendEnabled;
                settings.CrashReportsVersion++;
            }
            return true;
        }, ct);

        return await ListAsync(actor, ct);
    }

    /// <summary>
    /// The same problems, for support, with the till name replaced by a generic "a till".
    /// </summary>
    public async Task<IReadOnlyList<CrashReportDto>> ForSupportAsync(int take, CancellationToken ct)
    {
        var settings = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (settings is null)
        {
            return Array.Empty<CrashReportDto>();
        }

        var sending = await SendingAsync(settings, ct);
        return (await RecentAsync(take, settings, sending, ct))
            .Select(r => r with { Pc = r.Pc == ThisPc ? ThisPc : "A till" })
            .ToList();
    }

    // ---- sending to the cloud ------------------------------------------------------------------

    public async Task<CrashUploadResult> UploadAsync(CancellationToken ct)
    {
        var now = clock.UtcNow;

        var settings = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (settings is null)
        {
            return new CrashUploadResult(0, "not_set_up");
        }

        var sending = await SendingAsync(settings, ct);
        if (sending != "on")
        {
            return new CrashUploadResult(0, sending);
        }

        if (Sync.SyncPause.PausedNow(settings, clock.UtcNow))
        {
            return new CrashUploadResult(0, "paused");
        }

        if (state.NextAttemptAtUtc is { } holdUntil && holdUntil > now)
        {
            return new CrashUploadResult(0, "waiting");
        }

        var budget = options.MaxPerHour - state.SentWithinHour(now);
        if (budget <= 0)
        {
            return new CrashUploadResult(0, "rate_limited");
        }

        var url = new Uri(settings.CloudUrl!);
        var token = secrets.Unprotect(settings.DeviceTokenProtected!);
        var since = now - KeepFor;

        var sent = 0;
        for (var round = 0; round < options.BatchesPerRound && budget > 0; round++)
        {
            var rows = await db.CrashReports.AsNoTracking()
                .Where(r => r.Count > r.SentCount && r.LastSeenAtUtc >= since)
                .OrderBy(r => r.LastSeenAtUtc)
                .Take(Math.Min(options.BatchSize, budget))
                .ToListAsync(ct);

            if (rows.Count == 0)
            {
                break;
            }

            try
            {
                await cloud.CrashReportsAsync(url, token, new CloudCrashReportsRequest(
                    rows.Select(r => ToCloud(r, settings)).ToList()), ct);
            }
            catch (Sync.CloudUnreachableException ex)
            {
                state.Failed(now, ex.Message, options, refused: false);
                return new CrashUploadResult(sent, "error");
            }
            catch (Sync.CloudRefusedException ex)
            {
                state.Failed(now, $"{ex.Message} ({ex.Code})", options, refused: true);
                return new CrashUploadResult(sent, "refused");
            }

            // What was just counted, re-read: a till may have reported again while this was
            // sending. Only the count that went out is marked; the rest wait for the next run.
            await uow.WriteAsync(async () =>
            {
                var ids = rows.Select(r => r.Id).ToList();
                var current = await db.CrashReports
                    .Where(r => ids.Contains(r.Id))
                    .ToDictionaryAsync(r => r.Id, ct);

                foreach (var row in rows)
                {
                    if (current.TryGetValue(row.Id, out var stored))
                    {
                        stored.SentCount = Math.Min(stored.Count, stored.SentCount + (row.Count - row.SentCount));
                        stored.SentAtUtc = now;
                    }
                }
                return true;
            }, ct);

            state.Succeeded(now, rows.Count);
            sent += rows.Count;
            budget -= rows.Count;
        }

        return new CrashUploadResult(sent, "on");
    }

    /// <summary>Drops reports past the keep window and clamps growth, so the table stays small.</summary>
    public async Task<int> PruneAsync(CancellationToken ct)
    {
        var before = clock.UtcNow - KeepFor;

        return await uow.WriteAsync(async () =>
        {
            var old = await db.CrashReports.Where(r => r.LastSeenAtUtc < before).ToListAsync(ct);
            var beyond = await db.CrashReports
                .Where(r => r.LastSeenAtUtc >= before)
                .OrderByDescending(r => r.LastSeenAtUtc)
                .Skip(MaxRows)
                .ToListAsync(ct);

            db.CrashReports.RemoveRange(old.Concat(beyond));
            return old.Count + beyond.Count;
        }, ct);
    }

    // ---- helpers -------------------------------------------------------------------------------

    /// <summary>
    /// Whether this host is allowed to send right now: the switch, the pairing and the licence.
    /// </summary>
    private async Task<string> SendingAsync(StoreSettings settings, CancellationToken ct)
    {
        if (!settings.CrashReportsSend)
        {
            return "off";
        }
        if (!settings.IsPaired)
        {
            return "not_paired";
        }

        var grant = await licence.CurrentGrantAsync(ct);
        return grant is not null
            && !grant.SyncsToCloud(Licensing.LicencePolicy.EffectiveNow(
                clock.UtcNow, settings.LicenceClockHighWaterUtc, grant))
            ? "offline_edition"
            : "on";
    }

    private static string Explain(string sending) => sending switch
    {
        "on" => "Crash reports go to the PriveLio team through PriveLio Cloud, a few at a time, without customer details. Nothing about the shop's sales, stock or customers is in them.",
        "off" => "Crash reports stay on this store PC. Turn sending on to let the PriveLio team see them and fix the problem sooner.",
        "not_paired" => "This store is not paired with PriveLio Cloud, so crash reports stay on this store PC. Use Copy details to read one out to PriveLio support.",
        _ => "The Offline edition sends nothing to PriveLio Cloud except the licence check (unless a Cloud plan runs on top of its desktop licence), so crash reports stay on this store PC. Use Copy details to read one out to PriveLio support.",
    };

    private async Task<IReadOnlyList<CrashReportDto>> RecentAsync(
        int take, StoreSettings settings, string sending, CancellationToken ct)
    {
        var since = clock.UtcNow - KeepFor;

        var rows = await db.CrashReports.AsNoTracking()
            .Where(r => r.LastSeenAtUtc >= since)
            .OrderByDescending(r => r.LastSeenAtUtc)
            .Take(take)
            .ToListAsync(ct);

        var tills = rows.Where(r => r.DeviceId is not null).Select(r => r.DeviceId!.Value).Distinct().ToList();
        var names = tills.Count == 0
            ? new Dictionary<Guid, string>()
            : await db.Devices.AsNoTracking()
                .Where(d => tills.Contains(d.Id))
                .ToDictionaryAsync(d => d.Id, d => d.Name, ct);

        return rows.Select(r => new CrashReportDto(
            r.Id,
            CrashCapture.Reference(r.Fingerprint),
            r.App,
            r.AppVersion,
            r.DeviceId is { } device
                ? (names.TryGetValue(device, out var name) ? $"Till: {name}" : "A till no longer paired")
                : ThisPc,
            r.Where,
            r.ExceptionType,
            r.Message,
            r.StackTrace,
            r.Count,
            r.FirstSeenAtUtc,
            r.LastSeenAtUtc,
            r.SentCount >= r.Count ? "sent" : sending == "on" ? "waiting" : "kept_here",
            r.SentAtUtc,
            r.Os,
            r.Runtime)).ToList();
    }

    private async Task StoreAsync(
        IReadOnlyList<CrashReportInput> reports, string source, Guid? deviceId, CancellationToken ct)
    {
        if (reports.Count == 0)
        {
            return;
        }

        var now = clock.UtcNow;
        await uow.WriteAsync(async () =>
        {
            // The same problem twice in one batch, or one already stored on this host, is one
            // row with a bigger count — never two.
            foreach (var r in CrashRecorder.Merge(reports))
            {
                var existing = await db.CrashReports.SingleOrDefaultAsync(
                    x => x.Fingerprint == r.Fingerprint && x.Source == source, ct);

                if (existing is null)
                {
                    db.CrashReports.Add(new StoredCrashReport
                    {
                        Id = Ids.New(),
                        Fingerprint = r.Fingerprint,
                        ProblemKey = r.ProblemKey,
                        App = r.App,
                        AppVersion = r.AppVersion,
                        Os = r.Os,
                        Runtime = r.Runtime,
                        Where = r.Where,
                        ExceptionType = r.ExceptionType,
                        Message = r.Message,
                        StackTrace = r.StackTrace,
                        Source = source,
                        DeviceId = deviceId,
                        Count = r.Count,
                        FirstSeenAtUtc = r.FirstSeenAtUtc,
                        LastSeenAtUtc = r.LastSeenAtUtc,
                        CreatedAtUtc = now,
                    });
                    continue;
                }

                existing.Count = (int)Math.Min((long)int.MaxValue, (long)existing.Count + r.Count);
                existing.FirstSeenAtUtc = existing.FirstSeenAtUtc <= r.FirstSeenAtUtc ? existing.FirstSeenAtUtc : r.FirstSeenAtUtc;
                existing.LastSeenAtUtc = existing.LastSeenAtUtc >= r.LastSeenAtUtc ? existing.LastSeenAtUtc : r.LastSeenAtUtc;
                existing.Where = r.Where ?? existing.Where;
                existing.Message = r.Message;
                existing.StackTrace = r.StackTrace.Length > 0 ? r.StackTrace : existing.StackTrace;
                existing.Os = r.Os;
                existing.Runtime = r.Runtime;
            }
            return true;
        }, ct);
    }

    /// <summary>Bounds one report to what it must not exceed.</summary>
    private static CrashReportInput? Sanitize(CrashReportInput? r, DateTime now, out string? error)
    {
        error = null;

        if (r is null || r.App != "desktop")
        {
            error = "Only the PriveLio app's own crash reports can be sent here.";
            return null;
        }

        if (!IsKey(r.Fingerprint) || !IsKey(r.ProblemKey))
        {
            error = "A crash report needs its fingerprint.";
            return null;
        }

        if (string.IsNullOrWhiteSpace(r.ExceptionType) || r.Count < 1)
        {
            error = "A crash report needs the error type and how often it happened.";
            return null;
        }

        var last = r.LastSeenAtUtc.ToUniversalTime();
        last = last > now ? now : last;
        if (last < now - KeepFor)
        {
            return null; // too old to be worth anything; dropped without failing the batch
        }

        var first = r.FirstSeenAtUtc.ToUniversalTime();
        first = first > last ? last : first;

        return r with
        {
            Fingerprint = r.Fingerprint.ToLowerInvariant(),
            ProblemKey = r.ProblemKey.ToLowerInvariant(),
            AppVersion = CrashRedactor.Short(r.AppVersion, 40) ?? "0.0.0",
            Os = CrashRedactor.Short(r.Os, 120) ?? "unknown",
            Runtime = CrashRedactor.Short(r.Runtime, 60) ?? "unknown",
            Where = CrashRedactor.Short(r.Where, 160),
            ExceptionType = CrashRedactor.Clean(r.ExceptionType, 200),
            Message = CrashRedactor.Message(r.Message),
            StackTrace = CrashRedactor.Trace(r.StackTrace),
            Count = Math.Min(r.Count, 10_000),
            FirstSeenAtUtc = first,
            LastSeenAtUtc = last,
        };
    }

    private static bool IsKey(string? key)
        => key is { Length: >= 32 and <= 64 } && key.All(char.IsAsciiHexDigit);

    private static DomainException Invalid(string field, string message)
        => new("validation.failed", message,
            new Dictionary<string, object?> { [field] = message });

    private static CloudCrashReport ToCloud(StoredCrashReport r, StoreSettings s) => new(
        r.ProblemKey,
        r.Fingerprint,
        r.App,
        r.AppVersion,
        r.Os,
        r.Runtime,
        r.Where,
        r.ExceptionType,
        r.Message,
        r.StackTrace,
        r.Count - r.SentCount,
        r.FirstSeenAtUtc,
        r.LastSeenAtUtc,
        PcId(s, r),
        r.DeviceId is null ? "store" : "till");

    /// <summary>
    /// A stable, opaque identifier for the PC this report came from. Never a pairing token: the
    /// cloud is told which tills have reported, not how to reach them.
    /// </summary>
    private static string PcId(StoreSettings s, StoredCrashReport r)
    {
        var basis = $"privelio-pc|{s.TenantId}|{r.DeviceId ?? s.StoreHostDeviceId}";
        return Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(basis)))[..16];
    }
}
