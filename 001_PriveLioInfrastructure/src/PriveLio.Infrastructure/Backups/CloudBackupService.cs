using System.Collections.Concurrent;
using System.Security.Cryptography;
using PriveLio.Application;
using PriveLio.Application.Licensing;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using PriveLio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Infrastructure.Backups;

/// <summary>
/// Copies every backup file the store makes to PriveLio Cloud. The file that is already on this PC and
/// already encrypted goes up byte for byte.
///
/// The upload carries on from where the cloud already is, so closing the app or losing the connection
/// mid-way costs nothing but that chunk. A copy that will not be accepted (no space, too large, not
/// encrypted, a plan without cloud backups) is said so, as a sentence, and not retried by itself.
/// Restoring from here is deliberate and downloads into the backup folder as a file of its own; it
/// never writes over the store file.
/// </summary>
public sealed class CloudBackupService
{
    public const string DownloadedSuffix = "-from-cloud";

    private static readonly TimeSpan[] Backoff =
        [TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(2), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(10), TimeSpan.FromMinutes(30)];

    // A whole folder is listed on every status check; hashing it each time is wasted on a mostly
    // unchanged folder, and the file names are unique, so remembering the hash per (path, size, time)
    // is safe.
    private static readonly ConcurrentDictionary<(string Path, long Length, long TimeTicks), string> HashCache = new();

    private readonly PriveLio.Infrastructure.Persistence.StoreDbContext _db;
    private readonly StoreDatabase _database;
    private readonly ICloudClient _cloud;
    private readonly ISecretProtector _secrets;
    private readonly Audit _audit;
    private readonly IClock _clock;
    private readonly ILicenceTerms _licence;
    private readonly CloudBackupSignal _signal;
    private readonly CloudBackupOptions _options;

    public CloudBackupService(PriveLio.Infrastructure.Persistence.StoreDbContext db, StoreDatabase database, ICloudClient cloud, ISecretProtector secrets,
        Audit audit, IClock clock, ILicenceTerms licence, CloudBackupSignal signal, CloudBackupOptions options)
    {
        _db = db;
        _database = database;
        _cloud = cloud;
        _secrets = secrets;
        _audit = audit;
        _clock = clock;
        _licence = licence;
        _signal = signal;
        _options = options;
    }

    private string Folder => _database.BackupFolder;

    /// <summary>A finished backup gets its cloud copy queued here. Returns false (and leaves nothing
    /// queued) when the copy is switched off, the file did not make it to disk, or it is already
    /// queued.</summary>
    public async Task<bool> EnqueueAsync(string fileName, string label, DateTime createdAtUtc, CancellationToken ct)
    {
        var settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var path = Path.Combine(Folder, fileName);
        if (!settings.BackupCloudCopy || !fileName.EndsWith(".mpbak", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
            return false;
        if (await _db.CloudBackupUploads.AnyAsync(u => u.FileName == fileName && u.State != "failed" && u.State != "skipped", ct))
            return false;
        var now = _clock.UtcNow;
        _db.CloudBackupUploads.Add(new CloudBackupUpload
        {
            Id = Ids.New(),
            FileName = fileName,
            Label = label,
            Bytes = new FileInfo(path).Length,
            Sha256 = await BackupFile.HashFileAsync(path, ct),
            BackupCreatedAtUtc = createdAtUtc,
            CreatedAtUtc = now,
            UpdatedAtUtc = now
        });
        await _db.SaveChangesAsync(ct);
        _signal.Wake();
        return true;
    }

    /// <summary>One pass of the copy: takes the oldest waiting upload and carries it as far as it goes.
    /// False when there was nothing to do or the cloud could not be reached (that copy waits and the
    /// next pass tries again).</summary>
    public async Task<bool> RunOnceAsync(CancellationToken ct)
    {
        var s = await _db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (s is null || !s.BackupCloudCopy || !s.IsPaired || SyncPause.PausedNow(s, _clock.UtcNow) || s.BackupKeyProtected is null)
            return false;
        // A plan without hosted backup (or a Cloud Backup Only cycle that has ended) does not upload,
        // but tries again later in case the cycle was renewed; the file stays here either way.
        var grant = await _licence.CurrentGrantAsync(ct);
        if (grant is not null && !grant.HostedBackupAt(_clock.UtcNow))
            return false;

        // A cloud that keeps two copies should not receive four. Anything older than the slots that get
        // kept is skipped, said so, and left out of the next pass too.
        await SkipOlderAsync(s, ct);

        var now = _clock.UtcNow;
        var upload = await _db.CloudBackupUploads
            .Where(u => (u.State == "pending" || u.State == "uploading") && (u.NextAttemptAtUtc == null || u.NextAttemptAtUtc <= now))
            .OrderBy(u => u.CreatedAtUtc)
            .FirstOrDefaultAsync(ct);
        if (upload is null) return false;

        var path = Path.Combine(Folder, upload.FileName);
        if (!File.Exists(path) || new FileInfo(path).Length != upload.Bytes)
        {
            await FailAsync(upload, File.Exists(path)
                ? "The backup file changed on this PC after it was made, so it was not copied. The next backup goes instead."
                : "The backup file is no longer on this PC (removed by the retention before it could be copied). The next backup goes instead.", ct);
            return true;
        }

        var url = new Uri(s.CloudUrl!);
        var token = _secrets.Unprotect(s.DeviceTokenProtected!);
        try
        {
            CloudBackupSessionDto session;
            if (upload.CloudId is { } sessionId)
            {
                try { session = await _cloud.BackupUploadAsync(url, token, sessionId, ct); }
                catch (CloudRefusedException e) when (e.Status == 404)
                {
                    // The cloud let go of it (a long absence, or its own cleanup); start a new session.
                    session = await CreateAsync(s, upload, url, token, ct);
                }
            }
            else
            {
                session = await CreateAsync(s, upload, url, token, ct);
            }
            upload.State = "uploading";
            upload.Attempts++;
            await RememberAsync(upload, session, ct);
            if (session.State != "complete")
            {
                await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.Asynchronous);
                var buffer = new byte[Math.Clamp(session.ChunkSize, 65536, 16777216)];
                while (session.ReceivedBytes < upload.Bytes)
                {
                    ct.ThrowIfCancellationRequested();
                    var length = (int)Math.Min(buffer.Length, upload.Bytes - session.ReceivedBytes);
                    file.Position = session.ReceivedBytes;
                    var read = 0;
                    while (read < length)
                    {
                        var n = await file.ReadAsync(buffer.AsMemory(read, length - read), ct);
                        if (n == 0) throw new IOException("the backup file ended early");
                        read += n;
                    }
                    var chunk = buffer.AsMemory(0, length);
                    var hash = Convert.ToHexStringLower(SHA256.HashData(chunk.Span));
                    try
                    {
                        session = await _cloud.UploadBackupChunkAsync(url, token, upload.CloudId!.Value, session.ReceivedBytes, chunk, hash, ct);
                    }
                    catch (CloudRefusedException e) when (e.Code == "backup_copy.offset_mismatch")
                    {
                        // The cloud has more than was believed (an answer lost on the road); ask where it is.
                        session = await _cloud.BackupUploadAsync(url, token, upload.CloudId!.Value, ct);
                    }
                    await RememberAsync(upload, session, ct);
                    if (_options.ChunkPause > TimeSpan.Zero) await Task.Delay(_options.ChunkPause, ct);
                }
                var info = await _cloud.CompleteBackupUploadAsync(url, token, upload.CloudId!.Value, ct);
                upload.UploadedBytes = info.Bytes;
            }
            upload.State = "done";
            upload.Error = null;
            upload.NextAttemptAtUtc = null;
            upload.CompletedAtUtc = _clock.UtcNow;
            upload.UpdatedAtUtc = _clock.UtcNow;
            _audit.Record(null, s.TenantId, "backup.cloud_copy", "store_settings", s.BranchId, null,
                new { upload.FileName, upload.Bytes });
            await _db.SaveChangesAsync(ct);
            await RefreshUsageAsync(url, token, ct);
            return true;
        }
        catch (CloudUnreachableException ex)
        {
            upload.NextAttemptAtUtc = _clock.UtcNow + Backoff[Math.Clamp(upload.Attempts - 1, 0, Backoff.Length - 1)];
            upload.Error = "PriveLio Cloud could not be reached (" + ex.Message.TrimEnd('.') + "). The copy carries on by itself from where it stopped.";
            upload.UpdatedAtUtc = _clock.UtcNow;
            await _db.SaveChangesAsync(ct);
            return false;
        }
        catch (CloudRefusedException ex)
        {
            await FailAsync(upload, Explain(ex.Code, ex.Message) + " (" + ex.Code + ")", ct);
            return true;
        }
        catch (IOException ex)
        {
            await FailAsync(upload, "The backup file could not be read on this PC: " + ex.Message, ct);
            return true;
        }
    }

    private async Task<CloudBackupSessionDto> CreateAsync(StoreSettings s, CloudBackupUpload upload, Uri url, string token, CancellationToken ct)
    {
        var session = await _cloud.CreateBackupUploadAsync(url, token, new CloudBackupCreateRequest(
            upload.FileName, upload.Bytes, upload.Sha256, upload.Label, upload.BackupCreatedAtUtc,
            s.AuthorityEpoch, s.BackupPasswordSetAtUtc, BackupSchedule.CloudKeep(s), s.BackupCloudKeepDays), ct);
        upload.CloudId = session.Id;
        return session;
    }

    private async Task RememberAsync(CloudBackupUpload upload, CloudBackupSessionDto session, CancellationToken ct)
    {
        upload.UploadedBytes = session.ReceivedBytes;
        upload.UpdatedAtUtc = _clock.UtcNow;
        var s = await _db.StoreSettings.SingleAsync(ct);
        s.CloudBackupQuotaBytes = session.QuotaBytes;
        s.CloudBackupUsedBytes = session.UsedBytes;
        await _db.SaveChangesAsync(ct);
    }

    private async Task FailAsync(CloudBackupUpload upload, string reason, CancellationToken ct)
    {
        upload.State = "failed";
        upload.Error = reason.Length > 600 ? reason.Substring(0, 600) : reason;
        upload.NextAttemptAtUtc = null;
        upload.UpdatedAtUtc = _clock.UtcNow;
        await _db.SaveChangesAsync(ct);
    }

    private async Task SkipOlderAsync(StoreSettings s, CancellationToken ct)
    {
        var keep = BackupSchedule.CloudKeep(s);
        var older = await _db.CloudBackupUploads.Where(u => u.State == "pending")
            .OrderByDescending(u => u.BackupCreatedAtUtc).ToListAsync(ct);
        foreach (var u in older.Skip(keep))
        {
            u.State = "skipped";
            u.Error = (string?)$"Newer backups went to PriveLio Cloud instead (it keeps the newest {keep}).";
            u.UpdatedAtUtc = _clock.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    private async Task RefreshUsageAsync(Uri url, string token, CancellationToken ct)
    {
        try
        {
            var list = await _cloud.ListBackupCopiesAsync(url, token, ct);
            var s = await _db.StoreSettings.SingleAsync(ct);
            s.CloudBackupQuotaBytes = list.QuotaBytes;
            s.CloudBackupUsedBytes = list.UsedBytes;
            await _db.SaveChangesAsync(ct);
        }
        catch (Exception ex) when (ex is CloudUnreachableException or CloudRefusedException)
        {
            // The main pass already reported how the copy went; this refresh is only for the numbers on screen.
        }
    }

    /// <summary>What the Backups page says when PriveLio Cloud refuses: always a sentence; a code that is
    /// not known here keeps the cloud's own message.</summary>
    public static string Explain(string code, string message) => code switch
    {
        "backup_copy.quota_exceeded" => "PriveLio Cloud's space for this business's backups is full. Keep fewer copies there (Settings › Backups), or ask the PriveLio team for more space.",
        "backup_copy.too_large" => "This backup is larger than PriveLio Cloud takes. It is kept on this PC (and in the second folder).",
        "backup_copy.not_encrypted" => "Only encrypted backups are copied to PriveLio Cloud. Set a backup password.",
        "backup_copy.checksum_mismatch" => "The copy that reached PriveLio Cloud did not match the backup, so the cloud threw it away. The next backup goes again.",
        "sync.offline_edition" or "sync.cloud_addon_expired" => "The plan does not include backups on PriveLio Cloud now (every Cloud plan does; a desktop branch can add Cloud Backup Only), so backups are not copied there. They are kept on this PC.",
        "backup_copy.uploads_paused" => "Cloud Backup Only for this branch has ended, so new backups are not copied to PriveLio Cloud. The copies there stay downloadable for 30 days after its end; renew it under Plan & billing to carry on.",
        "backup_copy.download_closed" => "Cloud Backup Only for this branch ended, and its copies on PriveLio Cloud can no longer be downloaded. Renew it under Plan & billing to open them again.",
        "auth.device_required" => "PriveLio Cloud no longer knows this PC's pairing. Pair again under Sync & FBR.",
        "cloud.not_supported" => "This PriveLio Cloud does not keep backup copies yet (it is an older version).",
        _ => message
    };

    public async Task<CloudCopyStatusDto> StatusAsync(StoreSettings s, CancellationToken ct)
    {
        if (!s.BackupCloudCopy)
            return new CloudCopyStatusDto(false, "off",
                "Off: backups stay on this PC (and in the second folder, if one is set).",
                null, null, null, null, 0, 0, null, null, null, 0);
        var lastDone = await _db.CloudBackupUploads.AsNoTracking()
            .Where(u => u.State == "done").OrderByDescending(u => u.CompletedAtUtc).FirstOrDefaultAsync(ct);
        var waiting = await _db.CloudBackupUploads.AsNoTracking()
            .Where(u => u.State == "pending" || u.State == "uploading").CountAsync(ct);
        if (!s.IsPaired)
            return Status("unavailable", "Not copied: this store PC is not paired with PriveLio Cloud. Pair it under Sync & FBR.", lastDone, s, waiting);
        if (s.BackupKeyProtected is null)
            return Status("unavailable", "Not copied: set a backup password. Only encrypted backups go to PriveLio Cloud, and only that password opens them.", lastDone, s, waiting);
        var grant = await _licence.CurrentGrantAsync(ct);
        if (grant is not null && !grant.HostedBackupAt(_clock.UtcNow))
            // Either the plan has no hosted backup, or Cloud Backup Only has ended: in both cases the
            // store's own copies are all there is, and this is the only place that says so.
            return Status("unavailable", grant.BackupOnlyAt(_clock.UtcNow) == CloudAddonState.Expired
                ? $"Not copied: Cloud Backup Only for this branch ended on {_clock.CalendarDate(grant.BackupUntilUtc!.Value):dd-MM-yyyy}, so uploads are paused. " +
                  "The copies already on PriveLio Cloud stay downloadable there for 30 days after that date; renew it under Plan & billing in PriveLio Cloud to carry on. Backups are kept on this PC."
                : "Not copied: the plan does not include backups on PriveLio Cloud now (every Cloud plan does; a desktop branch can add Cloud Backup Only). Backups are kept on this PC.", lastDone, s, waiting);
        var current = await _db.CloudBackupUploads.AsNoTracking()
            .Where(u => u.State == "uploading").OrderBy(u => u.CreatedAtUtc).FirstOrDefaultAsync(ct);
        var last = await _db.CloudBackupUploads.AsNoTracking()
            .Where(u => u.State != "skipped").OrderByDescending(u => u.CreatedAtUtc).FirstOrDefaultAsync(ct);
        // A sync pause holds the copy the same way it holds sync: a backup made while paused queues
        // instead of going up, and says so here.
        if (SyncPause.PausedNow(s, _clock.UtcNow) && waiting > 0)
            return Status("waiting", s.SyncPaused ? "Sync is paused: the copy waits until it is resumed." : "Sync is paused for its daily hours: the copy waits until they end.",
                lastDone, s, waiting);
        if (current is not null)
            return Status("uploading", current.Error ?? $"Copying {current.FileName} to PriveLio Cloud.", lastDone, s, waiting) with
            {
                UploadingFile = current.FileName,
                UploadedBytes = current.UploadedBytes,
                UploadingBytes = current.Bytes
            };
        if (last is { State: "failed" } failed)
            return Status("failed", $"The last backup was not copied: {failed.Error}", lastDone, s, waiting) with { Error = failed.Error };
        if (waiting > 0)
            return Status("waiting", waiting == 1 ? "1 backup is waiting to go to PriveLio Cloud." : $"{waiting} backups are waiting to go to PriveLio Cloud.",
                lastDone, s, waiting);
        return lastDone is null
            ? Status("waiting", "No backup copied yet: the next backup goes to PriveLio Cloud.", lastDone, s, waiting)
            : Status("copied", $"The last backup is on PriveLio Cloud too ({lastDone.FileName}).", lastDone, s, waiting);
    }

    private static CloudCopyStatusDto Status(string state, string message, CloudBackupUpload? lastDone, StoreSettings s, int waiting) => new(
        true, state, message, lastDone?.CompletedAtUtc, lastDone?.FileName, lastDone?.Bytes, null, 0, 0, null,
        s.CloudBackupQuotaBytes, s.CloudBackupUsedBytes, waiting);

    /// <summary>Sends the latest backup again if its copy failed, drops every wait before the next
    /// attempt, and wakes the copy.</summary>
    public async Task<CloudCopyStatusDto> RetryAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var latest = await _db.CloudBackupUploads.Where(u => u.State != "skipped")
            .OrderByDescending(u => u.CreatedAtUtc).FirstOrDefaultAsync(ct);
        if (latest is not null && latest.State == "failed")
        {
            latest.State = "pending";
            latest.CloudId = null;
            latest.UploadedBytes = 0;
            latest.Attempts = 0;
            latest.Error = null;
            latest.NextAttemptAtUtc = null;
            latest.UpdatedAtUtc = _clock.UtcNow;
            await _db.SaveChangesAsync(ct);
        }
        foreach (var u in await _db.CloudBackupUploads
                     .Where(u => (u.State == "pending" || u.State == "uploading") && u.NextAttemptAtUtc != null).ToListAsync(ct))
            u.NextAttemptAtUtc = null;
        await _db.SaveChangesAsync(ct);
        _signal.Wake();
        var s = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return await StatusAsync(s, ct);
    }

    /// <summary>Turning the copy off changes nothing on disk; the files are already here. What was
    /// waiting or mid-upload says why and leaves the queue, so the Backups page stops promising them.</summary>
    public async Task CancelWaitingAsync(CancellationToken ct)
    {
        foreach (var u in await _db.CloudBackupUploads
                     .Where(u => u.State == "pending" || u.State == "uploading").ToListAsync(ct))
        {
            u.State = "skipped";
            u.Error = "Copy to PriveLio Cloud was switched off.";
            u.UpdatedAtUtc = _clock.UtcNow;
        }
        await _db.SaveChangesAsync(ct);
    }

    /// <summary>The copies waiting on PriveLio Cloud for this store, newest first, and how much of its
    /// space they take. Nothing is deleted here, ever; the cloud's own retention does that.</summary>
    public async Task<CloudBackupListDto> ListAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var s = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        if (!s.IsPaired)
            return new CloudBackupListDto([], s.CloudBackupUsedBytes ?? 0, s.CloudBackupQuotaBytes ?? 0,
                "This store PC is not paired with PriveLio Cloud.");
        CloudBackupListResponse response;
        try
        {
            response = await _cloud.ListBackupCopiesAsync(new Uri(s.CloudUrl!), _secrets.Unprotect(s.DeviceTokenProtected!), ct);
        }
        catch (CloudUnreachableException)
        {
            return new CloudBackupListDto([], s.CloudBackupUsedBytes ?? 0, s.CloudBackupQuotaBytes ?? 0,
                "PriveLio Cloud could not be reached, so its copies cannot be listed now. Try again when the internet is back.");
        }
        catch (CloudRefusedException ex)
        {
            return new CloudBackupListDto([], s.CloudBackupUsedBytes ?? 0, s.CloudBackupQuotaBytes ?? 0,
                Explain(ex.Code, ex.Message) + " (" + ex.Code + ")");
        }
        var local = LocalHashes();
        var copies = response.Copies.Select(c =>
        {
            local.TryGetValue(c.Sha256.ToLowerInvariant(), out var onThisPc);
            return new CloudBackupCopyDto(
                c.Id, c.FileName, c.Label, c.Bytes, c.BackupCreatedAtUtc, c.CompletedAtUtc, c.PasswordSetAtUtc,
                onThisPc is not null,
                c.PasswordSetAtUtc is { } made && s.BackupPasswordSetAtUtc is { } now && Math.Abs((made - now).TotalSeconds) > 1,
                onThisPc);
        }).ToList();
        return new CloudBackupListDto(copies, response.UsedBytes, response.QuotaBytes, null);
    }

    /// <summary>Brings a copy down as its own file in the backup folder, beside the copies already
    /// there, so the existing restore screen picks it up like any other backup. The store file on disk
    /// is never touched here.</summary>
    public async Task<BackupFileDto> DownloadAsync(Actor actor, Guid id, CancellationToken ct)
    {
        actor.Require("backup.restore");
        var s = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        if (!s.IsPaired)
            throw new ConflictException("cloud.not_paired", "This store PC is not paired with PriveLio Cloud.");
        var url = new Uri(s.CloudUrl!);
        var token = _secrets.Unprotect(s.DeviceTokenProtected!);
        CloudBackupCopyInfo copy;
        try
        {
            var list = await _cloud.ListBackupCopiesAsync(url, token, ct);
            copy = list.Copies.FirstOrDefault(c => c.Id == id) ?? throw new NotFoundException("Backup copy", id);
        }
        catch (CloudUnreachableException)
        {
            throw new DomainException("backup.cloud_unreachable",
                "PriveLio Cloud could not be reached. Try again when the internet is back.");
        }
        // A copy that is already kept here is not downloaded a second time (a second file would carry
        // the same content under another name and only ever show one of the two).
        if (LocalHashes().TryGetValue(copy.Sha256.ToLowerInvariant(), out var existing))
            return Describe(Path.Combine(Folder, existing));
        Directory.CreateDirectory(Folder);
        var name = Path.GetFileNameWithoutExtension(SafeName(copy.FileName)) + $"{DownloadedSuffix}.mpbak";
        var target = Path.Combine(Folder, name);
        var temp = Path.Combine(Folder, $".download-{Guid.NewGuid():N}.tmp");
        try
        {
            await using (var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, FileOptions.Asynchronous))
                await _cloud.DownloadBackupCopyAsync(url, token, id, output, ct);
            if (new FileInfo(temp).Length != copy.Bytes
                || !string.Equals(await BackupFile.HashFileAsync(temp, ct), copy.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new DomainException("backup.cloud_mismatch",
                    "The downloaded copy did not match what PriveLio Cloud listed (size or checksum), so it was not kept. Try again.");
            BackupHeader header;
            try { header = await BackupFile.ReadHeaderAsync(temp, ct); }
            catch (BackupPasswordException ex)
            {
                throw new DomainException("backup.cloud_damaged",
                    "The downloaded copy is not a readable PriveLio backup: " + ex.Message);
            }
            if (header.TenantId != s.TenantId || header.BranchId != s.BranchId)
                throw new DomainException("backup.cloud_foreign",
                    $"That copy is of {header.BusinessName} (branch {header.BranchCode}), not of this shop. It was not kept.");
            File.Move(temp, target, overwrite: true);
        }
        catch (CloudUnreachableException ex)
        {
            throw new DomainException("backup.cloud_unreachable",
                "The download did not finish: " + ex.Message + " Try again.");
        }
        catch (CloudRefusedException ex)
        {
            throw new DomainException(ex.Code, Explain(ex.Code, ex.Message) ?? "");
        }
        finally
        {
            if (File.Exists(temp))
            {
                File.Delete(temp);
            }
        }

        _audit.Record(actor, actor.TenantId, "backup.cloud_download", "store_settings", s.BranchId, null,
            new { FileName = name, copy.Bytes });
        await _db.SaveChangesAsync(ct);
        return Describe(target);
    }

    private static BackupFileDto Describe(string path)
    {
        var header = BackupFile.ReadHeaderAsync(path, CancellationToken.None).GetAwaiter().GetResult();
        return new BackupFileDto(Path.GetFileName(path), header.CreatedAtUtc, new FileInfo(path).Length, true, header.Label, header.AuthorityEpoch);
    }

    /// <summary>sha256 → name for every backup already kept in the local folder, hashed once per file
    /// and remembered until the file changes (listing a folder of archived copies is not free, and
    /// this page asks again on every refresh). The database's own record of each backup's hash is
    /// asked first, so a file it already knows is not hashed at all.</summary>
    private Dictionary<string, string> LocalHashes()
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(Folder)) return map;
        var fromDatabase = _db.CloudBackupUploads.AsNoTracking()
            .Select(u => new { u.FileName, u.Sha256 })
            .ToList()
            .GroupBy(u => u.FileName)
            .ToDictionary(g => g.Key, g => g.First().Sha256);
        foreach (var file in new DirectoryInfo(Folder).GetFiles("*.mpbak"))
        {
            var digest = fromDatabase.TryGetValue(file.Name, out var known) ? known
                : HashCache.GetOrAdd((file.FullName, file.Length, file.LastWriteTimeUtc.Ticks),
                    _ => BackupFile.HashFileAsync(file.FullName, CancellationToken.None).GetAwaiter().GetResult());
            map.TryAdd(digest, file.Name);
        }
        return map;
    }

    private static string SafeName(string name)
    {
        var leaf = Path.GetFileName(name);
        if (leaf.Length <= 0 || leaf.Length > 120 || !leaf.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
            return $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-cloud.mpbak";
        return leaf;
    }
}
