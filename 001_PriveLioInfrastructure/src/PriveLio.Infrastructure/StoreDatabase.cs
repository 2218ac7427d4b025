using System.Runtime.ExceptionServices;
using PriveLio.Application;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Domain.Accounting;
using PriveLio.Domain.Common;
using PriveLio.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.Infrastructure;

/// <summary>
/// Database-level operations that happen once at application startup, outside
/// any tenant scope (migration concerns every tenant's schema) and before the
/// desktop host starts runtime services. Deliberately not part of
/// <see cref="IStoreRuntime"/>: these run before a runtime or scope exists.
/// </summary>
public sealed class StoreDatabase
{
    private readonly IServiceProvider _services;
    private readonly StoreDatabaseOptions _options;

    public StoreDatabase(IServiceProvider services, StoreDatabaseOptions options)
    {
        _services = services;
        _options = options;
    }

    /// <summary>
    /// Applies pending EF Core migrations for the single store database, after
    /// taking a consistent backup when there are migrations to apply. Returns
    /// the backup path taken, or null when nothing was pending.
    /// </summary>
    public async Task<string?> MigrateAsync(CancellationToken ct)
    {
        // Ensure the target folder exists before the first EF Core connection.
        var folder = Path.GetDirectoryName(Path.GetFullPath(_options.DatabasePath))!;
        Directory.CreateDirectory(folder);

        // A short-lived scope for the migrator and its scoped dependency graph.
        await using var scope = _services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<StoreDbContext>();

        var pending = (await db.Database.GetPendingMigrationsAsync(ct)).ToList();
        var applied = File.Exists(_options.DatabasePath)
                      && new FileInfo(_options.DatabasePath).Length > 0
            ? (await db.Database.GetAppliedMigrationsAsync(ct)).ToList()
            : new List<string>();

        // The store database is shared across versions: refuse to touch one that
        // has migrations this build does not know about -- it was created or
        // upgraded by a newer PriveLio release.
        var known = db.Database.GetMigrations().ToHashSet(StringComparer.Ordinal);
        var unknown = applied.Where(m => !known.Contains(m)).ToList();
        if (unknown.Count > 0)
            throw new NewerStoreDatabaseException(_options.DatabasePath, unknown);

        string? backup = null;
        if (pending.Count > 0 && applied.Count > 0)
            backup = await BackupAsync("pre-migrate-" + pending[^1], ct);

        await db.Database.MigrateAsync(ct);
        await EnsureSystemAccountsAsync(db, ct);
        await MoneyAccountService.EnsureMainAccountsAsync(db, DateTime.UtcNow, ct);
        await StockLots.EnsureBuiltAsync(db, DateTime.UtcNow, ct);

        // Migration seeding above can change a settings document's content
        // (e.g. store print defaults), which would orphan any revision already
        // applied at that scope. Adopt an upgraded hash instead of leaving an
        // unmanaged override that reports "could not update".
        await SettingsInheritanceService.UpgradeAppliedHashesAsync(db, ct);
        return backup;
    }

    /// <summary>
    /// Adds the missing standard system accounts for every tenant that already
    /// has accounts. Code-seedable so new accounts can ship in a later release.
    /// </summary>
    private static async Task EnsureSystemAccountsAsync(StoreDbContext db, CancellationToken ct)
    {
        var allCodes = await db.Accounts.AsNoTracking().Select(a => new { a.TenantId, a.Code }).ToListAsync(ct);

        foreach (var tenant in allCodes.GroupBy(a => a.TenantId))
        {
            var codes = tenant.Select(a => a.Code).ToHashSet();

            foreach (var (code, name, type) in SystemAccounts.Chart.Where(c => !codes.Contains(c.Code)))
                db.Accounts.Add(new Account
                {
                    Id = Ids.New(),
                    TenantId = tenant.Key,
                    Code = code,
                    Name = name,
                    Type = type,
                    IsSystem = true,
                });
        }

        await db.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Backup folder: the configured directory, else a "backups" folder beside
    /// the store database.
    /// </summary>
    public string BackupFolder =>
        string.IsNullOrWhiteSpace(_options.BackupDirectory)
            ? Path.Combine(Path.GetDirectoryName(Path.GetFullPath(_options.DatabasePath))!, "backups")
            : _options.BackupDirectory;

    /// <summary>
    /// Copies the store database into the backup folder using SQLite's online
    /// backup API, so the copy is consistent even while the WAL holds
    /// uncheckpointed pages. Returns the path of the backup file.
    /// </summary>
    public async Task<string> BackupAsync(string label, CancellationToken ct)
    {
        var folder = BackupFolder;
        Directory.CreateDirectory(folder);

        var timestamp = DateTime.UtcNow;
        string target;
        while (File.Exists(target = Path.Combine(folder, $"{timestamp:yyyyMMdd-HHmmss}-{label}.db"))
               || File.Exists(Path.ChangeExtension(target, ".mpbak")))      // signed backup of the same id
            timestamp = timestamp.AddSeconds(1);

        var source = new SqliteConnectionStringBuilder
        {
            DataSource = _options.DatabasePath,
            Pooling = false,
        };
        await using var sourceConnection = new SqliteConnection(source.ToString());

        var target_Connection = new SqliteConnectionStringBuilder
        {
            DataSource = target,
            Pooling = false,
        };
        await using var targetConnection = new SqliteConnection(target_Connection.ToString());

        await sourceConnection.OpenAsync(ct);
        await targetConnection.OpenAsync(ct);

        // Wait on a locked database for a while instead of failing at once.
        foreach (var connection in new[] { sourceConnection, targetConnection })
        {
            await using var pragma = connection.CreateCommand();
            pragma.CommandText = "PRAGMA busy_timeout = 5000;";
            await pragma.ExecuteNonQueryAsync(ct);
        }

        sourceConnection.BackupDatabase(targetConnection);

        // Verify the backup is internally consistent before trusting it.
        await using var check = targetConnection.CreateCommand();
        check.CommandText = "PRAGMA integrity_check;";
        var result = (string?)await check.ExecuteScalarAsync(ct);
        if (result != "ok")
            throw new InvalidOperationException($"Backup integrity check failed: {result}");

        return target;
    }
}
