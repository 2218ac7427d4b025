using System.Data.Common;
using System.Globalization;
using PriveLio.Application;
using PriveLio.Domain.Common;
using PriveLio.Domain.Operations;
using PriveLio.Domain.Sales;
using PriveLio.Domain.Store;
using PriveLio.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Infrastructure.Backups;

/// <summary>Puts a store back from a .db or .mpbak file.</summary>
public static partial class StoreRestore
{
    /// <summary>Why a restored bill is not sent again by itself: the old store PC may have posted it to FBR after the backup was made.</summary>
    public const string FiscalRestoredMessage =
        "Restored from a backup: the old store PC may have sent this to FBR after the backup was made, so it is not sent again by itself. Check FBR's records, then say whether FBR has it (Sync & FBR).";

    /// <summary>Takes one backup file, checks it, and puts it in place: the file it takes the place of is kept
    /// beside it, never overwritten.</summary>
    public static async Task<RestoreResult> RestoreAsync(string backupPath, string? password, string databasePath,
        int? authorityEpoch, CancellationToken ct, long? cloudHighestSequence = null)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(databasePath))!;
        Directory.CreateDirectory(folder);
        var staging = Path.Combine(folder, $"restore-{DateTime.UtcNow:yyyyMMddHHmmss}.db");
        try
        {
            var header = await StageAsync(backupPath, password, staging, ct);
            var saved = await PrepareAsync(staging, Path.Combine(folder, "backups"), authorityEpoch,
                cloudHighestSequence, header?.CreatedAtUtc, ct);
            var replaced = await SwapInAsync(staging, databasePath, ct);
            return saved with { ReplacedDatabase = replaced };
        }
        finally { DeleteQuietly(staging); } // no-op after a successful swap
    }

    /// <summary>The first half of a restore: take the file apart back into a plain database and check it before the current one is touched.</summary>
    public static async Task<BackupHeader?> StageAsync(string backupPath, string? password, string stagingPath, CancellationToken ct)
    {
        if (!File.Exists(backupPath)) throw new RestoreException($"No backup at {backupPath}.", "restore.not_found");

        BackupHeader? header = null;
        DeleteQuietly(stagingPath);
        if (Path.GetExtension(backupPath).Equals(".mpbak", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrEmpty(password))
                throw new RestoreException("This backup is encrypted: give its backup password with --backup-password.", "restore.password_needed");
            try { header = await BackupFile.DecryptAsync(backupPath, password!, stagingPath, ct); }
            catch (BackupPasswordException error) { DeleteQuietly(stagingPath); throw new RestoreException(error.Message, error.Message.StartsWith("The backup password is wrong", StringComparison.Ordinal) ? "restore.wrong_password" : "restore.damaged"); }
        }
        else File.Copy(backupPath, stagingPath, overwrite: true);

        // The confirmation prompt and the backup register are wrong if this is not really one of this app's backups.
        try { await CheckAsync(stagingPath, ct); } catch { DeleteQuietly(stagingPath); throw; }
        return header;
    }

    /// <summary>The few things a person needs to see before agreeing to a restore.</summary>
    public static async Task<StagedStore> DescribeAsync(string stagingPath, CancellationToken ct)
    {
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = stagingPath, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
        }.ToString());
        await connection.OpenAsync(ct);
        string? tenantText = await QueryAsync<string>(connection, ct, "SELECT tenant_id FROM store_settings LIMIT 1;");
        string? branchText = await QueryAsync<string>(connection, ct, "SELECT branch_id FROM store_settings LIMIT 1;");
        if (!Guid.TryParse(tenantText, out var tenant) || !Guid.TryParse(branchText, out var branch))
            throw new RestoreException("The backup holds no set-up store.", "restore.not_a_store");

        // The migrations it learns with: recorded by EF in the file itself, tested against the code's own list.
        var applied = new List<string>();
        try
        {
            await using var history = connection.CreateCommand();
            history.CommandText = "SELECT \"MigrationId\" FROM \"__EFMigrationsHistory\" ORDER BY \"MigrationId\";";
            await using var reader = await history.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct)) applied.Add(reader.GetString(0));
        }
        catch (SqliteException) { /* no history table: a pre-history backup, nothing to list */ }

        var known = KnownMigrations();
        var unknown = applied.Where(m => !known.Contains(m)).ToList();

        var lastBillAt = await QueryAsync<string>(connection, ct,
            "SELECT posted_at_utc FROM sales ORDER BY posted_at_utc DESC LIMIT 1;");
        var cloudTenant = await QueryAsync<string>(connection, ct, "SELECT cloud_tenant_id FROM store_settings LIMIT 1;");

        return new StagedStore(
            tenant, branch,
            await QueryAsync<string>(connection, ct, "SELECT name FROM tenants WHERE upper(id) = upper($id) LIMIT 1;",
                ("$id", tenantText!)) ?? "(unnamed business)",
            await QueryAsync<string>(connection, ct, "SELECT code FROM branches WHERE upper(id) = upper($id) LIMIT 1;",
                ("$id", branchText!)) ?? "?",
            (int)await QueryAsync<long>(connection, ct, "SELECT authority_epoch FROM store_settings LIMIT 1;"),
            applied.LastOrDefault(), unknown,
            (int)await QueryAsync<long>(connection, ct, "SELECT count(*) FROM sales;"),
            (int)await QueryAsync<long>(connection, ct, "SELECT count(*) FROM sale_returns;"),
            (int)await QueryAsync<long>(connection, ct, "SELECT count(*) FROM products;"),
            (int)await QueryAsync<long>(connection, ct, "SELECT count(*) FROM customers;"),
            await QueryAsync<string>(connection, ct, "SELECT number FROM sales ORDER BY posted_at_utc DESC LIMIT 1;"),
            DateTime.TryParse(lastBillAt, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc) ? utc : null,
            cloudTenant is not null || (await QueryAsync<string>(connection, ct, "SELECT cloud_paired_at_utc FROM store_settings LIMIT 1;")) is not null
            || (await QueryAsync<string>(connection, ct, "SELECT device_token_protected FROM store_settings LIMIT 1;")) is not null,
            await QueryAsync<string>(connection, ct, "SELECT cloud_url FROM store_settings LIMIT 1;"),
            Guid.TryParse(cloudTenant, out var t) ? t : null);
    }

    /// <summary>The migrations this build knows.</summary>
    public static IReadOnlySet<string> KnownMigrations()
    {
        using var context = new StoreDbContext(new DbContextOptionsBuilder<StoreDbContext>().UseSqlite("Data Source=:memory:").Options);
        return context.Database.GetMigrations().ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Opens a staged database (migrating it if it is from an older build), puts it to this PC's role and number range, and records the restore.</summary>
    public static async Task<RestoreResult> PrepareAsync(string stagingPath, string backupFolder, int? authorityEpoch,
        long? cloudHighestSequence, DateTime? created, CancellationToken ct)
    {
        var advancedBy = 0L;
        var services = new ServiceCollection()
            .AddSingleton(new PasswordOptions())
            .AddPriveLioInfrastructure(new StoreDatabaseOptions { DatabasePath = stagingPath, BackupDirectory = backupFolder })
            .AddPriveLioApplication()
            .BuildServiceProvider();
        try
        {
        await using var provider = services;
        await services.GetRequiredService<StoreDatabase>().MigrateAsync(ct);
        await using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<StoreDbContext>();

        var settings = await db.StoreSettings.SingleOrDefaultAsync(ct)
            ?? throw new RestoreException("The backup holds no set-up store.", "restore.not_a_store");

        var previous = settings.AuthorityEpoch;
        var next = Math.Max(previous + 1, authorityEpoch ?? 0);
        settings.AuthorityEpoch = next;
        settings.DeviceTokenProtected = null;
        settings.CloudPairedAtUtc = null;
        settings.LastSyncError = "Restored from a backup: pair this PC with PriveLio Cloud again, using a handover code.";
        settings.RestoredAtUtc = DateTime.UtcNow;
        // The password and device token are this PC's keychain, not the business's data, and the store they are about is gone
        // (the backups were left behind). Leaving them made the restored register shout the previous store's failures at a shopkeeper
        // who no longer knew what those were.
        settings.BackupKeyProtected = null;
        settings.LastBackupError = "Set the backup password again on this PC.";
        settings.EntitlementError = null;
        // The campaign in the backup is over as far as this store is concerned, and a Send again on the restored PC is refused
        // one row at a time across the network.
        if (settings.ResendId is not null && settings.ResendFinishedAtUtc is null)
        {
            settings.ResendFinishedAtUtc = DateTime.UtcNow;
            settings.ResendOutcome = "stopped";
            settings.ResendNote = "Stopped by the restore of a backup. Send everything again once this PC is paired, if the cloud needs it.";
        }
        // The filing queue in the backup names uploads that may already have gone up; the cloud would keep both, so they
        // are cut off here and only "one file per backup" is kept, in the backup register.
        await db.CloudBackupUploads.Where(u => u.State == "pending" || u.State == "uploading")
            .ExecuteUpdateAsync(u => u.SetProperty(x => x.State, "skipped")
                .SetProperty(x => x.Error, "Not sent: the store was restored from a backup."), ct);
        settings.RestoreFinishPending = true;
        settings.RecoveryState = null; settings.RecoveryStartedAtUtc = null; settings.RecoveryFinishedAtUtc = null;
        settings.RecoveredThroughSequence = 0; settings.RecoveryApplied = 0; settings.RecoveryListed = 0;
        settings.RecoveryNote = null; settings.RecoveryBy = null;
        var fiscalToCheck = await MarkFiscalToCheckAsync(db, ct);
        var outboxMax = (await db.OutboxEvents.MaxAsync(e => (long?)e.Sequence, ct)) ?? 0;
        settings.RestoredOutboxMax = outboxMax;
        // Receipt numbers are lifted past the highest sequence the cloud has seen, so none is handed out twice.
        if (cloudHighestSequence is { } highest)
        {
            advancedBy = Math.Max(0, highest - outboxMax);
            await db.NumberSeries.ExecuteUpdateAsync(u => u.SetProperty(n => n.NextValue, n => n.NextValue + advancedBy), ct);
            if (advancedBy > 0)
            {
                settings.NumberCarry += advancedBy;
                settings.NumberCarryThrough = scope.ServiceProvider.GetRequiredService<IClock>().BusinessDate(DateTime.UtcNow);
            }
            settings.OutboxSequenceFloor = Math.Max(settings.OutboxSequenceFloor, highest);
            settings.NumbersAdvancedOnRestore = true;
        }
        await db.SaveChangesAsync(ct);

        var tenant = await db.Tenants.AsNoTracking().SingleAsync(t => t.Id == settings.TenantId, ct);
        var branchRow = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == settings.BranchId, ct);
        var sales = await db.Sales.CountAsync(ct);
        var lastSale = await db.Sales.OrderByDescending(x => x.BusinessDate).Select(x => (DateOnly?)x.BusinessDate).FirstOrDefaultAsync(ct);
        return new RestoreResult(created, tenant.Name, branchRow.Code, previous, next, sales, lastSale, null, advancedBy, fiscalToCheck);
        }
        finally { InfrastructureServiceCollectionExtensions.ReleasePool(stagingPath); }
    }

    /// <summary>Puts the prepared staging file in place of the database, after making sure nothing else has it open. The file it
    /// replaces is renamed aside, never deleted; returns that file's path.</summary>
    public static async Task<string?> SwapInAsync(string stagingPath, string databasePath, CancellationToken ct)
    {
        InfrastructureServiceCollectionExtensions.ReleasePool(stagingPath); InfrastructureServiceCollectionExtensions.ReleasePool(databasePath);
        string? replaced = null;
        if (File.Exists(databasePath))
        {
            replaced = $"{databasePath}.before-restore-{DateTime.UtcNow:yyyyMMddHHmmss}";
            if (!await CanOpenExclusivelyAsync(databasePath, ct))
                throw new RestoreException("The store database is in use. Stop the PriveLio StoreHost service first.", "restore.in_use");
            File.Move(databasePath, replaced);
            // Only WAL mode ever leaves these beside the file; keeping them (if some other program did) would open it broken.
            foreach (var suffix in new[] { "-wal", "-shm" })
                if (File.Exists(databasePath + suffix)) File.Move(databasePath + suffix, replaced + suffix);
        }
        File.Move(stagingPath, databasePath);
        foreach (var suffix in new[] { "-wal", "-shm" }) DeleteQuietly(stagingPath + suffix);
        return replaced;
    }

    /// <summary>Opens a file as this app's database and checks it: readable, intact, and actually one of them.</summary>
    public static async Task CheckAsync(string path, CancellationToken ct)
    {
        await using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
        {
            DataSource = path, Mode = SqliteOpenMode.ReadOnly, Pooling = false,
        }.ToString());
        try
        {
            await connection.OpenAsync(ct);

            await using var check = connection.CreateCommand();
            check.CommandText = "PRAGMA integrity_check;";
            if (await check.ExecuteScalarAsync(ct) as string != "ok") throw new RestoreException("The backup's database failed its integrity check.", "restore.damaged");

            await using var tables = connection.CreateCommand();
            tables.CommandText = "SELECT count(*) FROM sqlite_master WHERE type = 'table' AND name = 'store_settings';";
            if ((long)(await tables.ExecuteScalarAsync(ct) ?? 0L) != 1L)
                throw new RestoreException("This file is not a PriveLio store database.", "restore.not_a_store");
        }
        catch (SqliteException error) { throw new RestoreException($"This file is not a readable database: {error.Message}", "restore.damaged"); }
    }

    public static void DeleteQuietly(string path)
    {
        foreach (var p in new[] { path, path + "-wal", path + "-shm" })
            try { if (File.Exists(p)) File.Delete(p); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
    }

    private static async Task<bool> CanOpenExclusivelyAsync(string path, CancellationToken ct)
    {
        for (var attempt = 0; attempt < 40; attempt++)
        {
            try { await using var test = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None); return true; }
            catch (IOException) { await Task.Delay(250, ct); }
        }
        return false;
    }

    private static async Task<T?> QueryAsync<T>(SqliteConnection connection, CancellationToken ct, string sql, params (string Name, object Value)[] args)
    {
        try
        {
            await using var command = connection.CreateCommand();
            command.CommandText = sql;
            foreach (var (name, value) in args) command.Parameters.AddWithValue(name, value);
            var value2 = await command.ExecuteScalarAsync(ct);
            return value2 is null or DBNull ? default : (T)Convert.ChangeType(value2, typeof(T), CultureInfo.InvariantCulture);
        }
        catch (SqliteException) { return default; }
    }
}
