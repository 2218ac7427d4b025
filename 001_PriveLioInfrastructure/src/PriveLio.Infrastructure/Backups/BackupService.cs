/*
 * Creates, verifies, lists and prunes copies of the store's SQLite database, and holds the
 * settings that govern them. A backup starts as a plain copy from StoreDatabase. When a backup key
 * is stored, that copy is encrypted into an .mpbak file with a header and the plain copy is
 * deleted. The result is read back and checked with SQLite's quick_check before the single
 * StoreSettings row records it as the last backup. A verified copy may also go to a second folder
 * and be queued for the cloud; failures there are recorded or swallowed, so the local copy still
 * counts. Scheduled runs then prune older automatic copies.
 */
using PriveLio.Application;
using PriveLio.Application.Licensing;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using PriveLio.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Globalization;
using System.Security.Cryptography;

namespace PriveLio.Infrastructure.Backups;

public sealed partial class BackupService
{
    /// <summary>The labels of the copies the schedule takes; only these are pruned.</summary>
    public static readonly IReadOnlyList<string> AutomaticLabels =
        new[] { "daily", "shift" };

    /// <summary>
    /// SetPasswordAsync rejects anything shorter, and a null password counts as empty, so it is
    /// rejected too.
    /// </summary>
    public const int MinPasswordLength = 10;

    /// <summary>
    /// Every method reads the one StoreSettings row with SingleAsync, which assumes exactly one row
    /// exists; only RunScheduledAsync tolerates there being none.
    /// </summary>
    private readonly StoreDbContext _db;
    private readonly StoreDatabase _database;
    private readonly BackupOptions _options;
    private readonly BackupDefaults _defaults;
    private readonly ISecretProtector _secrets;
    private readonly Audit _audit;
    private readonly IClock _clock;
    /// <summary>
    /// Takes finished encrypted copies into the cloud upload queue; queueing errors of the kinds
    /// TryEnqueueAsync filters are dropped so the local backup is unaffected.
    /// </summary>
    private readonly CloudBackupService _cloudCopies;
    private readonly ILicenceTerms _licence;

    public BackupService(StoreDbContext db, StoreDatabase database, BackupOptions options, BackupDefaults defaults,
        ISecretProtector secrets, Audit audit, IClock clock,
        CloudBackupService cloudCopies, ILicenceTerms licence)
    {
        _db = db; _database = database; _options = options; _defaults = defaults; _secrets = secrets; _audit = audit; _clock = clock; _cloudCopies = cloudCopies;
        _licence = licence;
    }

    /// <summary>Where backups are written, for showing to the operator.</summary>
    public string Folder => _database.BackupFolder;

    /// <summary>
    /// Needs the store.configure permission. Builds the office view from the settings row, a scan
    /// of the backup folder, a live probe of the second folder and the cloud queue's own status.
    /// </summary>
    public async Task<BackupStatusDto> StatusAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        StoreSettings s = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);

        // Only the newest 60 files: each encrypted one costs a header read.
        var files = new List<BackupFileDto>();
        // A missing folder yields an empty list instead of an exception. Files are ranked by
        // creation time, not by the stamp in their names.
        IEnumerable<FileInfo> folder = new DirectoryInfo(Folder).Exists
            ? new DirectoryInfo(Folder).GetFiles().OrderByDescending(f => f.CreationTimeUtc).Take(60)
            : Array.Empty<FileInfo>();
        foreach (FileInfo file in folder)
        {
            // File.Extension includes the dot and == compares case-sensitively, so only exact
            // ".mpbak" and ".db" files are listed; everything else in the folder is skipped.
            if (file.Extension == ".mpbak")
            {
                try
                {
                    // The header is read without any password. Only BackupPasswordException is
                    // turned into an "unreadable" entry; other read errors propagate out of
                    // StatusAsync.
                    BackupHeader h = await BackupFile.ReadHeaderAsync(file.FullName, ct);
                    files.Add(new(file.Name, h.CreatedAtUtc, file.Length, true, h.Label, h.AuthorityEpoch));
                }
                catch (BackupPasswordException)
                {
                    // A copy whose header cannot be read is still listed.
                    files.Add(new(file.Name, file.CreationTimeUtc, file.Length, true, "unreadable", 0));
                }
            }
            else if (file.Extension == ".db")
            {
                // An unencrypted copy.
                files.Add(new(file.Name, file.CreationTimeUtc, file.Length, false,
                    Path.GetFileNameWithoutExtension(file.Name), s.AuthorityEpoch));
            }
        }

        // Settings merged with defaults; the same schedule supplies CopyTo, is returned, and feeds
        // the next-due calculation.
        BackupSettingsDto schedule = BackupSchedule.Of(s, _defaults);
        DateTime now = _clock.UtcNow;
        // The last-backup summary exists only when both the time and the file name are stored.
        // Probe touches the disk on every call, and its result is overlaid with the stored time
        // and error of the last second copy.
        return new(
            s.BackupKeyProtected is not null,
            s.BackupPasswordSetAtUtc,
            s.LastBackupAtUtc,
            s.LastBackupFile,
            s.LastBackupError,
            Folder,
            schedule.CopyTo,
            _options.Every.TotalHours,
            files,
            schedule,
            s.LastBackupAtUtc is { } at && s.LastBackupFile is { } name
                ? new(at, name, s.LastBackupBytes, s.LastBackupVerified, s.LastBackupVerifyNote)
                : null,
            Probe(schedule.CopyTo) with
            {
                LastCopiedAtUtc = s.LastBackupCopiedAtUtc,
                LastError = s.LastBackupCopyError,
            },
            BackupSchedule.IsOverdue(s, now),
            BackupSchedule.NextDueUtc(s, _defaults, now),
            await _cloudCopies.StatusAsync(s, ct));
    }

    /// <summary>
    /// Also serves as SaveSettingsAsync's result, so a save returns what was actually stored,
    /// re-read without tracking.
    /// </summary>
    public async Task<BackupSettingsDto> SettingsAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return BackupSchedule.Of(await _db.StoreSettings.AsNoTracking().SingleAsync(ct), _defaults);
    }

    /// <summary>
    /// Collects every field error in one dictionary and throws once, so nothing is written when any
    /// field fails. Times come either from the new list or, for older clients, from the single
    /// DailyAt value; sending neither leaves the list empty and clears the stored times.
    /// </summary>
    public async Task<BackupSettingsDto> SaveSettingsAsync(Actor actor, SaveBackupSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var errors = new Dictionary<string, object?>();
        StoreSettings s = await _db.StoreSettings.SingleAsync(ct);

        // Assigned and used only in the legacy DailyAt branch.
        int? dailyAt;

        // The new form's list. `null` means the form does not send it at all,
        // so a client still reading and writing dailyAtMinutes keeps its times.
        var times = new List<int>();
        if (r.Times is { } form)
        {
            // Blank entries are ignored; every unparseable entry writes the same error key, so
            // only one message is shown.
            foreach (string text in form.Where(t => !string.IsNullOrWhiteSpace(t)))
            {
                if (TimeOfDay.Minutes(text) is { } minutes) times.Add(minutes);
                else errors["times"] = "Enter each time as HH:mm, e.g. 09:00 or 21:30.";
            }

            // The schedule's limits are checked only once every entry has parsed.
            if (!errors.ContainsKey("times"))
            {
                // The schedule's own limits on the times, the same for every client.
                if (BackupSchedule.TimesProblem(times) is { } why)
                    errors["times"] = why;
            }

            // Sorting and de-duplication happen after the check, so minutes 1290, 540, 540 are
            // stored as 540, 1290 and the earliest becomes times[0].
            times = times.Distinct().Order().ToList();
        }
        else if (!string.IsNullOrWhiteSpace(r.DailyAt))
        {
            dailyAt = TimeOfDay.Minutes(r.DailyAt);
            if (!dailyAt.HasValue)
            {
                errors["dailyAt"] = "Enter the time as HH:mm, e.g. 22:30, or leave it empty.";
            }
            else
            {
                // Stored minutes 540 and 1290 with an old client sending 540 keeps both; sending
                // 600 replaces the list with 600 alone and drops 1290.
                IReadOnlyList<int> existing = BackupSchedule.Times(s);
                times = existing.Count > 0 && existing[0] == dailyAt.Value
                    ? [.. existing]            // the stored list already begins with this minute
                    : [dailyAt.Value];         // otherwise keep only the single time an old client edits
            }
        }

        // Turning the cloud copy on or off is a change of account, not only of the store.
        bool switching = r.CloudCopy is not null && r.CloudCopy != s.BackupCloudCopy;
        // Switching in either direction needs account.manage on top of store.configure.
        if (switching) actor.Require("account.manage");

        // Turning the copy on checks the requirements in order and reports only the first one that
        // fails: a backup key, pairing, the plan, then the password-kept tick.
        if (switching && r.CloudCopy == true)
        {
            GrantPayload? grant = await _licence.CurrentGrantAsync(ct);
            if (s.BackupKeyProtected is null)
            {
                errors["cloudCopy"] = "Set a backup password first: only encrypted backups go to PriveLio Cloud, and only that password opens them.";
            }
            else if (!s.IsPaired)
            {
                errors["cloudCopy"] = "Pair this store PC with PriveLio Cloud first (Sync & FBR).";
            }
            else if (grant is not null && !grant.SyncsToCloud(_clock.UtcNow))
            {
                errors["cloudCopy"] = "The plan does not include syncing to PriveLio Cloud, which keeps backup copies there.";
            }
            else if (r.CloudCopyPasswordKept != true)
            {
                errors["cloudCopyPasswordKept"] = "Tick that the backup password is written down: PriveLio Cloud cannot open or recover a backup without it.";
            }
        }

        // A null value leaves the stored cloud count or days unchanged.
        if (r.CloudKeepCount is { } cloudN && (cloudN < 1 || cloudN > 30))
            errors["cloudKeepCount"] = "Keep 1 to 30 copies on PriveLio Cloud.";
        if (r.CloudKeepDays is { } cloudDays && (cloudDays < 0 || cloudDays > 365))
            errors["cloudKeepDays"] = "Use 1 to 365 days, or no limit.";

        // A null KeepDays is accepted and stored as no age limit.
        if (r.KeepCount is < 1 or > 365)
            errors["keepCount"] = "Keep 1 to 365 backups.";
        if (r.KeepDays is { } days && (days < 1 || days > 3650))
            errors["keepDays"] = "Use 1 to 3650 days, or no limit.";
        if (r.WarnAfterDays is < 1 or > 30)
            errors["warnAfterDays"] = "Warn after 1 to 30 days.";

        // Trims spaces and trailing separators, so " E:\backups\ " becomes "E:\backups". Blank
        // input is stored as an empty string, meaning no second copy.
        string copyTo = string.IsNullOrWhiteSpace(r.CopyTo) ? string.Empty : r.CopyTo.Trim().TrimEnd('\\', '/');
        // "E:\" is trimmed to "E:" above; this puts the separator back so the value stays the
        // drive's root.
        if (copyTo.Length == 2 && copyTo[1] == ':') copyTo += Path.DirectorySeparatorChar; // a drive's root keeps its separator
        if (copyTo.Length > 0 && CopyToProblem(copyTo, Folder) is { } problem)
            errors["copyTo"] = problem;

        // The throw comes before any assignment, so a rejected request leaves the tracked row
        // untouched.
        if (errors.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);

        // Expect receives the stored and expected versions before anything changes; the increment
        // below moves the version on with each successful save.
        ProductSettingsService.Expect(s.BackupSettingsVersion, r.ExpectedVersion);
        // The before snapshot must be taken here, ahead of the assignments that follow.
        BackupSettingsDto before = BackupSchedule.Of(s, _defaults) with { Version = 0 };
        // The earliest time also fills the legacy single-minute field; it becomes null when the
        // list is empty.
        s.BackupDailyAtMinutes = times.Count > 0 ? times[0] : null;
        s.BackupTimes = BackupSchedule.TimesText(times);
        // The cloud fields change only when sent. The remaining fields are always overwritten by
        // the request.
        if (r.CloudCopy is { } c) s.BackupCloudCopy = c;
        if (r.CloudKeepCount is { } n) s.BackupCloudKeepCount = n;
        // Zero is accepted for cloud days and stored as null, meaning no limit.
        if (r.CloudKeepDays is { } d)
            s.BackupCloudKeepDays = d == 0 ? null : d;
        s.BackupOnShiftClose = r.OnShiftClose;
        s.BackupKeepCount = r.KeepCount;
        s.BackupKeepDays = r.KeepDays;
        s.BackupCopyTo = copyTo;
        s.BackupWarnAfterDays = r.WarnAfterDays;
        s.BackupSettingsVersion++;
        _audit.Record(actor, actor.TenantId, "settings.backups", "store_settings", s.TenantId, Audited(before),
            Audited(BackupSchedule.Of(s, _defaults) with { Version = 0 }));
        // Cloud side effects run only after this save has succeeded.
        await _db.SaveChangesAsync(ct);

        // Turning the copy on queues the newest recorded copy right away, with the label taken
        // from its name; turning it off cancels uploads still waiting.
        if (switching)
        {
            if (s.BackupCloudCopy)
            {
                // Queue the newest copy so the cloud has one without waiting for the next backup.
                if (s.LastBackupFile is { } latest && s.LastBackupAtUtc is { } latestAt)
                    await TryEnqueueAsync(latest, LabelOf(latest), latestAt, ct);
            }
            else
            {
                await _cloudCopies.CancelWaitingAsync(ct);
            }
        }

        // Returns a fresh no-tracking read rather than the tracked entity.
        return await SettingsAsync(actor, ct);
    }

    // The schedule fields, for the audit trail.
    private static object Audited(BackupSettingsDto d) => new
    {
        d.DailyAt,
        Times = d.AllTimes.Count == 0 ? null : string.Join(", ", d.AllTimes),
        d.OnShiftClose,
        d.KeepCount,
        d.KeepDays,
        d.CopyTo,
        d.WarnAfterDays,
        d.CloudCopy,
        d.CloudKeepCount,
        d.CloudKeepDays,
    };

    /// <summary>The label a backup file carries, from its name (20250510-090000-daily.mpbak).</summary>
    private static string LabelOf(string fileName)
    {
        // For a name made of the 15-character stamp, a dash and "daily", the stem is 21 characters
        // and stem[16..] gives "daily". A stem of 16 characters or fewer is returned whole.
        string stem = Path.GetFileNameWithoutExtension(fileName);
        return stem.Length > 16 ? stem[16..] : stem; // past the yyyyMMdd-HHmmss stamp
    }

    /// <summary>
    /// Swallows only IO, access and DbUpdate errors; any other exception reaches the caller.
    /// </summary>
    private async Task TryEnqueueAsync(string fileName, string label, DateTime createdAtUtc, CancellationToken ct)
    {
        try { await _cloudCopies.EnqueueAsync(fileName, label, createdAtUtc, ct); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or DbUpdateException) { }
    }


    /// <summary>
    /// The password itself is never stored. A fresh salt and a 600000-iteration derivation produce
    /// the key, which is saved protected, alongside the salt and iteration count. Older files keep
    /// working because each file's header carries the salt and count in force when it was written.
    /// </summary>
    public async Task<BackupStatusDto> SetPasswordAsync(Actor actor, SetBackupPasswordRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        if ((r.Password ?? string.Empty).Length < MinPasswordLength)
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?>
                {
                    ["password"] = $"Use at least {MinPasswordLength} characters. Write it down and keep it away from the shop: without it a backup cannot be restored.",
                });
        }

        byte[] salt = BackupFile.NewSalt();
        byte[] key = BackupFile.DeriveKey(r.Password, salt, 600000);

        StoreSettings s = await _db.StoreSettings.SingleAsync(ct);
        s.BackupKeyProtected = _secrets.Protect(Convert.ToBase64String(key));
        s.BackupKeySalt = Convert.ToBase64String(salt);
        s.BackupKeyIterations = 600000;
        s.BackupPasswordSetAtUtc = _clock.UtcNow;
        _audit.Record(actor, actor.TenantId, "backup.password_set", "store_settings", s.BranchId, null,
            new { s.BackupPasswordSetAtUtc });
        await _db.SaveChangesAsync(ct);
        // The raw key bytes are cleared once the save has finished.
        CryptographicOperations.ZeroMemory(key);

        return await StatusAsync(actor, ct);
    }

    /// <summary>
    /// Manual copies are labelled "manual" and are not automatic, so they neither reset the
    /// schedule reminder nor trigger pruning.
    /// </summary>
    public async Task<BackupFileDto> BackUpNowAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return await CreateAsync("manual", automatic: false, ct);
    }

    /// <summary>
    /// Runs when a pass left the schedule due. Kept without the shift flag for callers that only know the schedule.
    /// </summary>
    public Task<BackupFileDto?> RunScheduledAsync(CancellationToken ct) => RunScheduledAsync(false, ct);

    /// <summary>
    /// Runs when a pass left the schedule due, or – when the owner chose one in settings –
    /// right after a cashier closes their till. Returns the new copy, or null when neither is due.
    /// </summary>
    public async Task<BackupFileDto?> RunScheduledAsync(bool shiftClosed, CancellationToken ct)
    {
        // Read without tracking; CreateAsync reads its own tracked copy of the row to record
        // results.
        StoreSettings? s = await _db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (s is null) return null;

        // A due scheduled copy is labelled daily whatever time it runs;
        // otherwise a closed shift may take one.
        string? label = BackupSchedule.IsDue(s, _defaults, _clock.UtcNow) ? "daily"
                      : shiftClosed && s.BackupOnShiftClose    ? "shift"
                      : null;
        if (label is null) return null;

        BackupFileDto copy = await CreateAsync(label, automatic: true, ct);
        // Pruning runs only after CreateAsync returns, since a failed backup throws, and it uses
        // the schedule read before the backup.
        Prune(BackupSchedule.Of(s, _defaults)); // then drop copies past the allowances
        return copy;
    }

    /// <summary>
    /// Makes the plain copy, encrypts it when a key exists, verifies it, copies it to the second
    /// folder, records the outcome on the settings row, then queues it for the cloud. The labels
    /// "daily" and "shift" end up in file names that PruneFolder matches.
    /// </summary>
    private async Task<BackupFileDto> CreateAsync(string label, bool automatic, CancellationToken ct)
    {
        StoreSettings s = await _db.StoreSettings.SingleAsync(ct);
        BackupSettingsDto schedule = BackupSchedule.Of(s, _defaults);

        string? path = null;
        byte[]? key = null;
        try
        {
            // This path is replaced by the .mpbak path once encryption succeeds.
            string plain = await _database.BackupAsync(label, ct);
            path = plain;

            bool encrypted = s.BackupKeyProtected is not null;
            if (encrypted)
            {
                key = Convert.FromBase64String(_secrets.Unprotect(s.BackupKeyProtected!));
                Tenant tenant = await _db.Tenants.AsNoTracking().SingleAsync(t => t.Id == s.TenantId, ct);
                Branch branch = await _db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);
                // The last applied migration name goes into the header with the tenant, branch and
                // authority epoch.
                string? migration = (await _db.Database.GetAppliedMigrationsAsync(ct)).LastOrDefault();

                // Only the extension changes, so the stamp and label in the name survive for
                // LabelOf, TakenAt and PruneFolder.
                path = Path.ChangeExtension(plain, ".mpbak");
                // The iteration count falls back to 600000 when none is stored, the same figure
                // SetPasswordAsync uses.
                await BackupFile.WriteAsync(plain, path, key, new BackupHeader(
                    1, _clock.UtcNow, label, s.TenantId, s.BranchId, branch.Code, tenant.Name,
                    s.AuthorityEpoch, migration, 0L, string.Empty, string.Empty,
                    s.BackupKeyIterations ?? 600000, s.BackupKeySalt, string.Empty, 0), ct);
                File.Delete(plain);
            }

            // A copy that was written but not proven readable must not count as success –
            // that is the whole point of keeping more than one.
            (bool ok, string note) = await VerifyAsync(path, key, ct);
            // A failed read-back deletes the file and throws InvalidOperationException; the catch
            // below turns it into backup.failed with the check's note.
            if (!ok)
            {
                TryDelete(path);
                throw new InvalidOperationException($"it was written but did not read back correctly ({note})");
            }

            // A second copy that fails is recorded, not thrown: the local backup still counts.
            string? elsewhere = null;
            // CopyAsync's result is treated as the error text, with null meaning the second copy
            // succeeded.
            if (schedule.CopyTo is { } folder) elsewhere = await CopyAsync(path, folder, ct);

            DateTime now = _clock.UtcNow;
            s.LastBackupAtUtc = now;
            s.LastBackupFile = Path.GetFileName(path);
            s.LastBackupError = null;
            // The size is taken from the finished file on disk.
            s.LastBackupBytes = new FileInfo(path).Length;
            s.LastBackupVerified = true;
            s.LastBackupVerifyNote = note;
            // With no second folder, any old copy error is cleared, and the last-copied time is
            // left as it was.
            if (schedule.CopyTo is not null)
            {
                s.LastBackupCopyError = elsewhere;
                if (elsewhere is null) s.LastBackupCopiedAtUtc = now;
            }
            else
            {
                s.LastBackupCopyError = null;
            }
            // Only an AUTOMATIC copy ages the reminder: a manual backup taken as a
            // precaution before some risky action says nothing about the routine.
            if (automatic) s.LastScheduledBackupAtUtc = now;
            await _db.SaveChangesAsync(ct);

            // Only encrypted copies are queued for the cloud.
            if (encrypted && s.BackupCloudCopy)
            {
                // Queued for the cloud; a failure to queue does not undo the local backup.
                await TryEnqueueAsync(Path.GetFileName(path), label, now, ct);
            }

            return new(Path.GetFileName(path), now, new FileInfo(path).Length, encrypted, label, s.AuthorityEpoch);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException
            or CryptographicException or SqliteException)
        {
            // Only the listed exception types are recorded on the row and rethrown as
            // backup.failed; any other type passes through unrecorded.
            s.LastBackupError = "The backup failed: " + e.Message;
            await _db.SaveChangesAsync(ct);
            throw new DomainException("backup.failed", s.LastBackupError);
        }
        finally
        {
            // Runs on success and failure alike, so the unprotected key bytes never outlive the
            // call.
            if (key is not null) CryptographicOperations.ZeroMemory(key);
        }
    }

    /// <summary>Proves a backup file can actually be read: decryption succeeds and SQLite finds the database sound.</summary>
    private async Task<(bool Ok, string Note)> VerifyAsync(string path, byte[]? key, CancellationToken ct)
    {
        // Encrypted files are decrypted to a uniquely named temporary file in the backup folder,
        // and that copy is the one SQLite checks.
        string readablePath = path;
        string? temp = key is null ? null : Path.Combine(Folder, $".verify-{Guid.NewGuid():N}.tmp");
        try
        {
            if (key is not null)
            {
                await BackupFile.DecryptWithKeyAsync(path, key, temp!, ct);
                readablePath = temp!;
            }

            // Pooling is off so the connection releases the file when disposed, before the finally
            // block deletes the temporary copy.
            await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = readablePath,
                Mode = SqliteOpenMode.ReadWrite,
                Pooling = false,
            }.ToString());
            await connection.OpenAsync(ct);
            await using var check = connection.CreateCommand();
            check.CommandText = "PRAGMA quick_check;";
            // quick_check returns the single row "ok" for a sound database; anything else is
            // reported as the failure note.
            string result = (string)(await check.ExecuteScalarAsync(ct))!;
            return result == "ok"
                ? (true, key is not null ? "Read back: decrypted with this PC's backup key, its checksum matched and SQLite found it sound." : "Read back: SQLite opened it and found it sound.")
                : (false, "SQLite's check says: " + result);
        }
        catch (BackupPasswordException e)
        {
            // Decryption failures and SQLite errors become a failed result rather than an
            // exception; other exceptions propagate to CreateAsync.
            return (false, e.Message);
        }
        catch (SqliteException e)
        {
            return (false, e.Message);
        }
        finally
        {
            if (temp is not null)
            {
                // SQLite may leave -wal and -shm side files next to the temporary copy, so those
                // are removed as well.
                TryDelete(temp);
                TryDelete(temp + "-wal");
                TryDelete(temp + "-shm");
            }
        }
    }

    /// <summary>
    /// Whether the configured second-copy folder can actually be reached and written to right now.
    /// This is the truth the office screen shows instead of "not configured" when a folder is chosen
    /// but cannot be used – for instance a USB drive that is not plugged in.
    /// </summary>
    public static BackupFolderDto Probe(string? folder)
    {
        // Returns one of four states: none, missing, ok or not_writable. It touches the disk each
        // time it is called.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return new(null, "none",
                "No second copy: backups are kept on this PC only. A second folder on a USB drive or another disk keeps them if this PC's disk fails.",
                null, null);
        }

        // A relative path has an empty root and counts as missing. A drive letter or a network
        // share root must exist before any write is tried.
        string? anchor = Path.GetPathRoot(folder);
        if (string.IsNullOrEmpty(anchor) || !Directory.Exists(anchor))
        {
            return new(folder, "missing",
                $"{(string.IsNullOrEmpty(anchor) ? folder : anchor)} is not there: plug in the USB drive or connect the disk. Backups are still kept on this PC.",
                null, null);
        }
        try
        {
            // Creates the folder if needed, then writes and deletes a one-byte file; this proves
            // write access only at this moment.
            Directory.CreateDirectory(folder);
            string probe = Path.Combine(folder, $".privelio-write-test-{Guid.NewGuid():N}.tmp");
            File.WriteAllBytes(probe, [0x01]);
            File.Delete(probe);
            return new(folder, "ok", "Every backup is also copied to " + folder + " and checked there.", null, null);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return new(folder, "not_writable",
                $"PriveLio cannot write to {folder} ({e.Message.TrimEnd('.')}). Choose another folder or check its permissions.",
                null, null);
        }
    }

    /// <summary>Why a second-copy folder cannot be used, or null when it can.</summary>
    private static string? CopyToProblem(string folder, string backupFolder)
    {
        // Rejects paths longer than 240 characters, invalid characters, and any path not fully
        // qualified, such as "backups" or "E:backups".
        if (folder.Length > 240 || folder.IndexOfAny(Path.GetInvalidPathChars()) >= 0 || !Path.IsPathFullyQualified(folder))
            return "Give the whole folder, e.g. E:\\PriveLio backups (a USB drive) or \\\\office-pc\\backups.";

        string full = Path.GetFullPath(folder).TrimEnd('\\', '/');
        string localBackups = Path.GetFullPath(backupFolder).TrimEnd('\\', '/');
        if (full.Equals(localBackups, StringComparison.OrdinalIgnoreCase)
            || full.StartsWith(localBackups + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return "That is this PC's own backup folder. Choose a folder on another disk or a USB drive.";
        }

        return null;
    }

    /// <summary>Removes local AND second-folder copies older than the allowances, but always keeps the newest.</summary>
    private void Prune(BackupSettingsDto schedule)
    {
        // The second folder is pruned only while it exists, so an unplugged drive is skipped.
        PruneFolder(Folder, schedule, _clock.UtcNow);
        if (schedule.CopyTo is { } folder && Directory.Exists(folder))
            PruneFolder(folder, schedule, _clock.UtcNow);
    }

    /// <summary>
    /// Considers only files whose names end in -daily or -shift with .mpbak or .db,
    /// case-insensitively. Files are sorted newest first, and index 0 is never deleted.
    /// </summary>
    internal static void PruneFolder(string folder, BackupSettingsDto schedule, DateTime nowUtc)
    {
        if (!Directory.Exists(folder)) return;

        List<(FileInfo File, DateTime TakenAt)> files = new DirectoryInfo(folder).GetFiles()
            // Only automatic copies – never manual ones or a shared backup folder's other files.
            .Where(f => AutomaticLabels.Any(l => f.Name.EndsWith("-" + l + ".mpbak", StringComparison.OrdinalIgnoreCase)
                                              || f.Name.EndsWith("-" + l + ".db", StringComparison.OrdinalIgnoreCase)))
            .Select(f => (File: f, TakenAt: TakenAt(f)))
            .OrderByDescending(x => x.TakenAt)
            .ToList();

        // With KeepCount 3 and five files, indices 3 and 4 go. With KeepDays 7, a file at index 1
        // that is eight days old also goes.
        for (int i = 1; i < files.Count; i++)
        {
            bool tooOld = i >= schedule.KeepCount
                          || (schedule.KeepDays is int byDays && nowUtc - files[i].TakenAt > TimeSpan.FromDays(byDays));
            if (tooOld) TryDelete(files[i].File.FullName);
        }
    }

    /// <summary>When a backup file was taken, from its name, falling back to its timestamp.</summary>
    private static DateTime TakenAt(FileInfo f)
    {
        // A name beginning with a 15-character yyyyMMdd-HHmmss stamp is read as that UTC time; any
        // other name falls back to the file's creation time.
        if (f.Name.Length >= 15
            && DateTime.TryParseExact(f.Name[..15], "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out DateTime at))
        {
            return at;
        }
        return f.CreationTimeUtc;
    }

    private static void TryDelete(string path)
    {
        // File.Delete does not fail on a missing file; IO and access errors are ignored, so a
        // locked file simply stays.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
