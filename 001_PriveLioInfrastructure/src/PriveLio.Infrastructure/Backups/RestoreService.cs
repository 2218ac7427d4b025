using System.Text;
using System.Text.Json;
using PriveLio.Application;
using PriveLio.Application.Identity;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using PriveLio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Infrastructure.Backups;

/// <summary>
/// Restore from a backup, from the owner's screen. A backup is previewed first: an uploaded file, or one of the store's
/// own backups, is checked, unwrapped into a staging copy beside the database and described, and a copy of a different
/// shop or of a newer version is refused. A pending restore is swapped in at the store's next start, and its outcome is
/// recorded in the audit log after that.
///
/// A name the backups already hold is taken as that backup, resolved inside the folder, so no separator or "..". Any
/// other file is uploaded to a folder of its own, sniffed before it is believed, and removed a while after; the name on
/// the screen is never a place on this PC.
/// </summary>
public sealed partial class RestoreService
{
    /// <summary>
    /// The largest upload accepted, for otherwise a client that never sends its last byte can fill the disk.
    /// </summary>
    public const long MaxUploadBytes = 8L * 1024 * 1024 * 1024;

    /// <summary>
    /// How long an uploaded file, a staging copy or a preview's note is kept.
    /// </summary>
    private static readonly TimeSpan KeepFor = TimeSpan.FromHours(1);

    /// <summary>
    /// How the preview notes and a restore's state records are written.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>
    /// The magic of an ordinary SQLite database file, which is all a hand-copied .db is.
    /// </summary>
    private static readonly byte[] SqliteMagic = Encoding.ASCII.GetBytes("SQLite format 3\0");

    /// <summary>
    /// The magic of an encrypted backup.
    /// </summary>
    private static readonly byte[] BackupMagic = Encoding.ASCII.GetBytes("MPBAK1\n");

    private readonly StoreDbContext _db;
    private readonly StoreDatabase _database;
    private readonly StoreDatabaseOptions _options;
    private readonly PasswordHasher _hasher;
    private readonly PostingGate _gate;
    private readonly MaintenanceGate _maintenance;
    private readonly IStoreRestarter _restarter;
    private readonly IClock _clock;

    public RestoreService(StoreDbContext db, StoreDatabase database, StoreDatabaseOptions options, PasswordHasher hasher,
        PostingGate gate, MaintenanceGate maintenance, IStoreRestarter restarter, IClock clock)
    {
        _db = db;
        _database = database;
        _options = options;
        _hasher = hasher;
        _gate = gate;
        _maintenance = maintenance;
        _restarter = restarter;
        _clock = clock;
    }

    /// <summary>
    /// The folder for restore's own files, next to the database so a path cannot wander elsewhere.
    /// </summary>
    public static string FolderFor(string databasePath) =>
        Path.Combine(Path.GetDirectoryName(Path.GetFullPath(databasePath))!, "restore");

    private string Folder => FolderFor(_options.DatabasePath);
    private string Uploads => Path.Combine(Folder, "uploads");

    private static string PendingPath(string folder) => Path.Combine(folder, "restore-pending.json");
    private static string StatePath(string folder) => Path.Combine(folder, "restore-state.json");

    /// <summary>
    /// Takes an ordinary backup file from the owner's screen: sniffed before it is believed, and never a place on this
    /// PC. What comes back names it for a preview.
    /// </summary>
    public async Task<RestoreUploadDto> UploadAsync(Actor? actor, Stream body, string? fileName, CancellationToken ct)
    {
        await EnsureAllowedAsync(actor, ct);
        Cleanup();
        Directory.CreateDirectory(Uploads);

        string id = Guid.NewGuid().ToString("N");
        string part = Path.Combine(Uploads, id + ".part");
        long total = 0;
        byte[] head = new byte[16];
        int headLength = 0;
        try
        {
            await using (var output = new FileStream(part, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
            {
                var buffer = new byte[64 * 1024];
                int read;
                while ((read = await body.ReadAsync(buffer, ct)) > 0)
                {
                    if (headLength < head.Length)
                    {
                        int take = Math.Min(read, head.Length - headLength);
                        Array.Copy(buffer, 0, head, headLength, take);
                        headLength += take;
                    }
                    total += read;
                    if (total > MaxUploadBytes)
                        throw new DomainException("restore.too_large", "That file is larger than any PriveLio backup can be.", null);
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }

            ReadOnlySpan<byte> magic = head.AsSpan(0, headLength);
            string extension = magic.StartsWith(BackupMagic) ? ".mpbak"
                : magic.StartsWith(SqliteMagic) ? ".db"
                : throw new DomainException("restore.not_a_backup", "This file is not a PriveLio backup (a .mpbak file, or a .db file from the backups folder).", null);

            File.Move(part, Path.Combine(Uploads, id + extension));
            return new RestoreUploadDto(id, SafeName(fileName) ?? id + extension, total);
        }
        finally
        {
            StoreRestore.DeleteQuietly(part);
        }
    }

    /// <summary>
    /// What a restore with these details would be done with, without starting it. An encrypted backup asks for its
    /// password before the file is read, and refuses one that was got wrong. A backup made by a newer version than this
    /// PC runs is refused here, at the screen.
    /// </summary>
    public async Task<RestorePreviewDto> PreviewAsync(Actor? actor, RestorePreviewRequest r, CancellationToken ct)
    {
        await EnsureAllowedAsync(actor, ct);
        Cleanup();

        var (source, fileName) = Resolve(r);
        Current current = await CurrentAsync(ct);
        bool encrypted = Path.GetExtension(source).Equals(".mpbak", StringComparison.OrdinalIgnoreCase);
        string id = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Folder);

        BackupHeader? header = null;
        if (encrypted)
        {
            try { header = await BackupFile.ReadHeaderAsync(source, ct); }
            catch (BackupPasswordException ex)
            {
                throw new DomainException("restore.damaged", ex.Message + " Choose another backup.", null);
            }
            RefuseForeign(current, header.TenantId, header.BranchId, header.BusinessName, header.BranchCode);
            if (string.IsNullOrEmpty(r.BackupPassword))
            {
                // Nothing is unwrapped and nothing is read; the screen asks for the password and comes back with it.
                await SaveAsync(new(id, source, fileName, true, null, header.CreatedAtUtc, false), ct);
                return new RestorePreviewDto(id, fileName, true, false, header.CreatedAtUtc, header.Label, header.BusinessName, header.BranchCode, header.AuthorityEpoch, header.LastMigration, 0, 0, 0, 0, null, null, false, null, null, current.Configured,
                    current.BusinessName, current.LastBill, current.Sales, ["This backup is encrypted. Type its backup password to see what it holds; nothing changes until you confirm."]);
            }
        }

        string staging = Path.Combine(Folder, id + ".db");
        StagedStore staged;
        try
        {
            header = await StoreRestore.StageAsync(source, r.BackupPassword, staging, ct) ?? header;
            staged = await StoreRestore.DescribeAsync(staging, ct);
        }
        catch (RestoreException ex)
        {
            StoreRestore.DeleteQuietly(staging);
            throw new DomainException(ex.Code, ex.Message, ex.Code == "restore.wrong_password"
                ? new Dictionary<string, object> { ["backupPassword"] = "This is not the password this backup was made with." } : null);
        }
        finally
        {
            InfrastructureServiceCollectionExtensions.ReleasePool(staging);
        }

        if (staged.UnknownMigrations.Count > 0)
        {
            StoreRestore.DeleteQuietly(staging);
            throw new DomainException("restore.newer_version", "This backup was made by a newer version of PriveLio than this PC runs ("
                + staged.UnknownMigrations[^1] + "). Update PriveLio on this PC first, then restore it.", null);
        }
        try
        {
            RefuseForeign(current, staged.TenantId, staged.BranchId, staged.BusinessName, staged.BranchCode);
        }
        catch
        {
            StoreRestore.DeleteQuietly(staging);
            throw;
        }

        DateTime created = header?.CreatedAtUtc ?? File.GetLastWriteTimeUtc(source);
        await SaveAsync(new(id, source, fileName, encrypted, staging, created, staged.CloudPaired), ct);

        var notes = new List<string>();
        if (staged.CloudPaired)
        {
            notes.Add("This shop was paired with PriveLio Cloud. The PriveLio team must hand the branch over to this PC (so no other PC can send for it); type the numbers they give you below, and pair this PC again with their code after the restore.");
            notes.Add("After the restore, Finish the restore brings back from PriveLio Cloud what the old PC sent after the backup, with the same bill numbers and IDs. Do not type those bills in again.");
        }
        else
        {
            notes.Add("Anything recorded after the backup was made is not in it: re-enter what matters for stock or khata.");
        }
        notes.Add("Before the first bill after the restore, an owner finishes it: the last bill number printed on each counter (from its last receipt or FBR's records), or a restore mark. Nothing that takes a number can be made until then.");

        return new RestorePreviewDto(id, fileName, encrypted, true, created, header?.Label ?? Path.GetFileNameWithoutExtension(fileName),
            staged.BusinessName, staged.BranchCode, staged.AuthorityEpoch, staged.LastMigration,
            staged.Sales, staged.Returns, staged.Products, staged.Customers, staged.LastBillNumber, staged.LastBillAtUtc,
            staged.CloudPaired, staged.CloudUrl, staged.CloudTenantId, current.Configured, current.BusinessName, current.LastBill, current.Sales, notes);
    }

    /// <summary>
    /// What the store is doing about a restore, for the store's own screen.
    /// </summary>
    public async Task<RestoreStatusDto> StatusAsync(Actor? actor, CancellationToken ct)
    {
        await EnsureAllowedAsync(actor, ct);
        RestoreState? state = ReadState(Folder);
        return state is not null ? Describe(state) : new("none", null, null, null, _restarter.CannotRestartReason is null);
    }

    /// <summary>
    /// Swaps a pending restore's replacement in at the store's start, before anything takes the file off. Returns a line
    /// for the application's log, or null when there was nothing waiting; either way the store goes on at its start.
    /// </summary>
    public static async Task<string?> ApplyPendingAsync(string databasePath, CancellationToken ct)
    {
        string folder = FolderFor(databasePath);
        string path = PendingPath(folder);
        if (!File.Exists(path)) return null;

        RestoreState? pending;
        try { pending = JsonSerializer.Deserialize<RestoreState>(await File.ReadAllTextAsync(path, ct), Json); }
        catch (JsonException) { pending = null; }

        try
        {
            if (pending?.Staging is null || !File.Exists(pending.Staging) || pending.Result is null)
            {
                await WriteStateAsync(folder, (pending ?? new(Guid.Empty, "failed", null, null, DateTime.UtcNow, null, null, true)) with
                {
                    State = "failed",
                    Message = "The prepared copy of the backup was missing at the restart, so nothing was restored. The store is as it was.",
                    Staging = null
                }, ct);
                return "A restore was pending but its prepared copy is missing; nothing was restored.";
            }

            string? replaced = await StoreRestore.SwapInAsync(pending.Staging, databasePath, ct);
            var result = pending.Result with { ReplacedDatabase = replaced is null ? null : Path.GetFileName(replaced), RestoredAtUtc = DateTime.UtcNow };
            await WriteStateAsync(folder, pending with { State = "done", Staging = null, Result = result }, ct);
            return $"Restored {result.BusinessName} ({result.BranchCode}) from the backup of {result.BackupCreatedAtUtc:O}; " +
                $"the replaced database is kept as {replaced ?? "(none)"}.";
        }
        catch (Exception ex) when (ex is RestoreException or IOException or UnauthorizedAccessException)
        {
            await WriteStateAsync(folder, pending with
            {
                State = "failed",
                Message = "The restore could not be swapped in: " + ex.Message + " The store is as it was.",
                Staging = null
            }, ct);
            return "The pending restore failed: " + ex.Message;
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Records the outcome of a restore that finished at the store's start in the audit log, against the database it now
    /// is. A no-op when nothing is waiting to be recorded; runs once.
    /// </summary>
    public async Task RecordOutcomeAsync(Audit audit, CancellationToken ct)
    {
        RestoreState? state = ReadState(Folder);
        if (state is not { State: "done", Audited: false, Result: { } result }) return;
        StoreSettings? settings = await _db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (settings is null) return;
        audit.Record(null, settings.TenantId, "backup.restore", "store_settings", settings.BranchId,
            new { result.PreviousEpoch }, new
            {
                result.NewEpoch, result.BackupCreatedAtUtc, result.NumbersAdvancedBy, result.SafetyBackup,
                result.ReplacedDatabase, result.FiscalToCheck
            }, state.By is null ? "Restored on screen" : "Restored on screen by " + state.By);
        await _db.SaveChangesAsync(ct);
        await WriteStateAsync(Folder, state with { Audited = true }, ct);
    }

    private RestoreStatusDto Describe(RestoreState state) => new(state.State, state.CommandId, state.Message, state.Result, _restarter.CannotRestartReason is null);

    private async Task EnsureAllowedAsync(Actor? actor, CancellationToken ct)
    {
        if (actor is not null) { actor.Require("backup.restore"); return; }
        bool firstUse = !await _db.StoreSettings.AsNoTracking().AnyAsync(ct);
        if (!firstUse) throw new PermissionDeniedException("backup.restore", null, null);
    }

    /// <summary>
    /// Resolves the file a restore was asked for, inside the uploads folder or the backups folder only: a name from the
    /// screen is never a place on this PC.
    /// </summary>
    private (string Path, string FileName) Resolve(RestorePreviewRequest r)
    {
        if (!string.IsNullOrWhiteSpace(r.UploadId))
        {
            string id = r.UploadId.Trim();
            if (id.Length != 32 || !id.All(char.IsAsciiHexDigitLower))
                throw new DomainException("restore.not_found", "That file is no longer here: choose it again.", null);
            string? found = Directory.Exists(Uploads)
                ? Directory.EnumerateFiles(Uploads, id + ".*").FirstOrDefault(f => !f.EndsWith(".part", StringComparison.Ordinal))
                : null;
            return found is not null ? (found, Path.GetFileName(found))
                : throw new DomainException("restore.not_found", "That file is no longer here: choose it again.", null);
        }

        string name = (r.BackupName ?? string.Empty).Trim();
        if (name.Length == 0 || name != Path.GetFileName(name) || name.Contains("..", StringComparison.Ordinal)
            || !(name.EndsWith(".mpbak", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".db", StringComparison.OrdinalIgnoreCase)))
            throw new DomainException("restore.not_found", "Choose one of the store's backups, or a backup file on this PC.", null);
        string source = Path.Combine(_database.BackupFolder, name);
        if (!File.Exists(source))
            throw new DomainException("restore.not_found", "The backup " + name + " is not in the backups folder any more.", null);
        return (source, name);
    }

    /// <summary>
    /// The store now: which business it holds, and how many sales, so a backup of a different business is known for what
    /// it is before anything changes.
    /// </summary>
    private async Task<Current> CurrentAsync(CancellationToken ct)
    {
        StoreSettings? settings = await _db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (settings is null) return new(false, Guid.Empty, Guid.Empty, null, null, null, 0);
        string? business = await _db.Tenants.AsNoTracking().Where(t => t.Id == settings.TenantId).Select(t => t.Name).SingleOrDefaultAsync(ct);
        string? branch = await _db.Branches.AsNoTracking().Where(b => b.Id == settings.BranchId).Select(b => b.Code).SingleOrDefaultAsync(ct);
        string? bill = await _db.Sales.AsNoTracking().OrderByDescending(x => x.PostedAtUtc).Select(x => x.Number).FirstOrDefaultAsync(ct);
        return new(true, settings.TenantId, settings.BranchId, business, branch, bill, await _db.Sales.CountAsync(ct));
    }

    /// <summary>
    /// Refuses a different shop's copy, clearly worded: restoring it would replace this shop's records with another's.
    /// </summary>
    private static void RefuseForeign(Current current, Guid tenant, Guid branch, string business, string branchCode)
    {
        if (current.Configured && (tenant != current.TenantId || branch != current.BranchId))
            throw new DomainException("restore.foreign",
                $"This backup is of {business} (branch {branchCode}), not of this shop ({current.BusinessName}, branch {current.BranchCode}). Restoring it would replace " +
                "this shop's records with another's, so it is refused. To move a shop to a new PC, restore its backup there before setting up a store.", null);
    }

    /// <summary>
    /// Removes the uploaded files, staging copies and preview notes that have been here a while (the answering screens
    /// abandon them). A restore's own record files are kept.
    /// </summary>
    private void Cleanup()
    {
        foreach (string folder in new[] { Folder, Uploads })
        {
            if (!Directory.Exists(folder)) continue;
            foreach (var file in new DirectoryInfo(folder).GetFiles())
            {
                if (file.Name.StartsWith("restore-", StringComparison.Ordinal)) continue;
                if (_clock.UtcNow - file.LastWriteTimeUtc >= KeepFor) StoreRestore.DeleteQuietly(file.FullName);
            }
        }
    }

    private string NotePath(string id) => Path.Combine(Folder, id + ".json");

    private async Task SaveAsync(PreviewNote note, CancellationToken ct)
    {
        await File.WriteAllTextAsync(NotePath(note.Id), JsonSerializer.Serialize(note, Json), ct);
    }

    /// <summary>
    /// The note a preview was stored under, if it is still there; an id that does not pass as one is nothing, so it cannot
    /// be a path.
    /// </summary>
    private async Task<PreviewNote?> LoadAsync(string? id, CancellationToken ct)
    {
        if (id is null || id.Length != 32 || !id.All(char.IsAsciiHexDigitLower) || !File.Exists(NotePath(id))) return null;
        PreviewNote? note = JsonSerializer.Deserialize<PreviewNote>(await File.ReadAllTextAsync(NotePath(id), ct), Json);
        return note is not null && _clock.UtcNow - File.GetLastWriteTimeUtc(NotePath(id)) < KeepFor ? note : null;
    }

    private static RestoreState? ReadState(string folder)
    {
        try { return File.Exists(StatePath(folder)) ? JsonSerializer.Deserialize<RestoreState>(File.ReadAllText(StatePath(folder)), Json) : null; }
        catch (Exception ex) when (ex is JsonException or IOException) { return null; }
    }

    private static async Task WriteStateAsync(string folder, RestoreState state, CancellationToken ct)
    {
        Directory.CreateDirectory(folder);
        string tmp = StatePath(folder) + ".tmp";
        await File.WriteAllTextAsync(tmp, JsonSerializer.Serialize(state, Json), ct);
        File.Move(tmp, StatePath(folder), overwrite: true);
    }

    /// <summary>
    /// A file name kept for display only and never used as a place on this PC: the leaf of what the client sent, or
    /// null when it is empty or longer than 200 characters.
    /// </summary>
    private static string? SafeName(string? name)
    {
        string? leaf = Path.GetFileName(name ?? string.Empty)?.Trim();
        return leaf is { Length: > 0 and <= 200 } ? leaf : null;
    }

    /// <summary>
    /// The store as it is now: whether it is set up, which business and branch it holds, its last bill and how many sales.
    /// </summary>
    private sealed record Current(bool Configured, Guid TenantId, Guid BranchId, string? BusinessName, string? BranchCode, string? LastBill, int Sales);

    /// <summary>
    /// What a preview was made of, remembered for the screen's second visit and for carrying the restore out.
    /// </summary>
    private sealed record PreviewNote(string Id, string Source, string FileName, bool Encrypted, string? Staging, DateTime? CreatedAtUtc, bool Paired);

    /// <summary>
    /// The record a restore leaves for the store's screen to read back: what is happening, and what replaced what once it
    /// is done.
    /// </summary>
    private sealed record RestoreState(Guid CommandId, string State, string? Message, RestoreOutcomeDto? Result, DateTime AtUtc, string? Staging, string? By, bool Audited);
}
