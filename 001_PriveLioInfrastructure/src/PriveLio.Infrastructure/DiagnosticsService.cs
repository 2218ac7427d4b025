using System.Runtime.InteropServices;
using PriveLio.Application;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Infrastructure;

/// <summary>GET /diagnostics: the support bundle, read at one instant and free of secrets.</summary>
public sealed class DiagnosticsService
{
    private readonly StoreDbContext _db;
    private readonly StoreDatabase _database;
    private readonly StoreDatabaseOptions _options;
    private readonly IClock _clock;

    public DiagnosticsService(StoreDbContext db, StoreDatabase database, StoreDatabaseOptions options, IClock clock)
    {
        _db = db; _database = database; _options = options; _clock = clock;
    }

    public async Task<DiagnosticsDto> CollectAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var s = await _db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        var applied = (await _db.Database.GetAppliedMigrationsAsync(ct)).ToList();
        var pending = (await _db.Database.GetPendingMigrationsAsync(ct)).Count();

        await using var check = await Sql.CommandAsync(_db, "PRAGMA quick_check;", ct);
        var quickCheck = (await check.ExecuteScalarAsync(ct))?.ToString() ?? "?";

        var counts = new Dictionary<string, long>
        {
            ["sales"] = await _db.Sales.LongCountAsync(ct),
            ["sale_returns"] = await _db.SaleReturns.LongCountAsync(ct),
            ["products"] = await _db.Products.LongCountAsync(ct),
            ["customers"] = await _db.Customers.LongCountAsync(ct),
            ["fiscal_documents"] = await _db.FiscalDocuments.LongCountAsync(ct),
            ["outbox_events"] = await _db.OutboxEvents.LongCountAsync(ct),
        };
        var backups = Directory.Exists(_database.BackupFolder)
            ? Directory.EnumerateFiles(_database.BackupFolder).Count(f => f.EndsWith(".mpbak", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".db", StringComparison.OrdinalIgnoreCase))
            : 0;

        return new DiagnosticsDto(
            _clock.UtcNow,
            typeof(DiagnosticsService).Assembly.GetName().Version?.ToString() ?? "?",
            RuntimeInformation.OSDescription,
            RuntimeInformation.FrameworkDescription,
            applied.LastOrDefault() ?? "(none)",
            pending,
            quickCheck,
            SizeOf(_options.DatabasePath),
            SizeOf(_options.DatabasePath + "-wal"),
            s?.AuthorityEpoch ?? 0,
            s is null || !s.IsPaired ? "not_paired" : s.LastSyncError is null ? "paired" : "error",
            s?.LastSyncAtUtc,
            s?.LastSyncError,
            s?.LastBackupAtUtc,
            s?.BackupKeyProtected is not null,
            backups,
            s?.LastBackupError,
            s?.EntitlementGrantPayload is not null,
            s?.EntitlementCheckedAtUtc,
            s?.BooksClosedThrough,
            s?.RestoredAtUtc,
            counts);
    }

    private static long SizeOf(string path) => File.Exists(path) ? new FileInfo(path).Length : 0;
}
