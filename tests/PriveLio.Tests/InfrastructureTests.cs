/*
 * Runs the real infrastructure and application services over a SQLite file in a per-instance
 * temporary folder. Services builds a fresh provider on each call, so two providers over the same
 * file act like two starts of the store. One test checks migrations against the model and again on
 * a second start. The other seeds a store, makes an encrypted backup and reads it back through the
 * restore preview.
 */
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using PriveLio.Application;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Store;
using PriveLio.Infrastructure;
using PriveLio.Infrastructure.Backups;
using PriveLio.Infrastructure.Persistence;
using Xunit;

namespace PriveLio.Tests;

public sealed class InfrastructureTests : IDisposable
{
    /// <summary>
    /// Field initializers run once per test, because xUnit builds a new instance for each test, so
    /// every test gets its own folder and database.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("privelio-infra-").FullName;

    private ServiceProvider Services() => new ServiceCollection()
        .AddSingleton(new PasswordOptions())
        .AddSingleton<IStoreRestarter, NoRestart>()
        .AddPriveLioInfrastructure(new StoreDatabaseOptions { DatabasePath = Path.Combine(_dir, "store.db") })
        .AddPriveLioApplication()
        .BuildServiceProvider();

    [Fact]
    public async Task A_fresh_database_gets_every_table_and_a_second_start_finds_nothing_pending()
    {
        await using (var first = Services())
        {
            await first.GetRequiredService<StoreDatabase>().MigrateAsync(default);
            await using var scope = first.CreateAsyncScope();
            var db = scope.ServiceProvider.GetRequiredService<StoreDbContext>();
            Assert.False(db.Database.HasPendingModelChanges(),
                "The model changed since the baseline migration was generated: generate it again (dotnet ef, the design-time factory).");
            // SqlQueryRaw for a scalar type reads the column named Value, which is why the query
            // uses that alias.
            var tables = await db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();
            // Every mapped entity's table must exist in the migrated file, and product_search is
            // checked by name on the next line.
            Assert.Empty(db.Model.GetEntityTypes().Select(e => e.GetTableName()!).Except(tables));
            Assert.Contains("product_search", tables);
        }

        await using var second = Services();
        // A second provider over the same file has nothing left to apply, so MigrateAsync returns
        // null.
        Assert.Null(await second.GetRequiredService<StoreDatabase>().MigrateAsync(default)); // no pre-migrate backup: nothing was pending
        await using var again = second.CreateAsyncScope();
        Assert.Empty(await again.ServiceProvider.GetRequiredService<StoreDbContext>().Database.GetPendingMigrationsAsync());
    }

    [Fact]
    public async Task An_encrypted_backup_is_read_back_by_the_restore_preview_and_only_with_its_password()
    {
        await using var services = Services();
        await services.GetRequiredService<StoreDatabase>().MigrateAsync(default);
        var (tenant, branch) = (Guid.NewGuid(), Guid.NewGuid());
        await using var scope = services.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<StoreDbContext>();
        db.Tenants.Add(new Tenant { Id = tenant, Name = "Chaudhry Traders" });
        db.Branches.Add(new Branch { Id = branch, TenantId = tenant, Code = "MAIN", Name = "Main" });
        db.StoreSettings.Add(new StoreSettings { TenantId = tenant, BranchId = branch });
        await db.SaveChangesAsync();
        var owner = new Actor(Guid.NewGuid(), "Owner", StaffRole.Owner, new HashSet<string> { "store.configure", "backup.restore" },
            tenant, branch, "store", Guid.NewGuid());

        var backups = scope.ServiceProvider.GetRequiredService<BackupService>();
        // Setting a backup password first makes the next backup encrypted.
        await backups.SetPasswordAsync(owner, new SetBackupPasswordRequest("written-down-2024"), default);
        var file = await backups.BackUpNowAsync(owner, default);
        Assert.True(file.Encrypted);

        var restore = scope.ServiceProvider.GetRequiredService<RestoreService>();
        // A wrong password is refused with its own error code before anything from the file is
        // shown.
        var wrong = await Assert.ThrowsAsync<DomainException>(() =>
            restore.PreviewAsync(owner, new RestorePreviewRequest(file.Name, null, "not-the-password"), default));
        Assert.Equal("restore.wrong_password", wrong.Code);
        var preview = await restore.PreviewAsync(owner, new RestorePreviewRequest(file.Name, null, "written-down-2024"), default);
        Assert.True(preview.Unlocked);
        // The preview reads the seeded tenant name and branch code back out of the file, and a
        // backup made on demand carries the label manual.
        Assert.Equal(("Chaudhry Traders", "MAIN", "manual"), (preview.BusinessName, preview.BranchCode, preview.Label));
    }

    private sealed class NoRestart : IStoreRestarter
    {
        public string CannotRestartReason => "a test";
        public void Restart() { }
    }

    public void Dispose()
    {
        // Pooled SQLite connections keep store.db open, so clearing them first lets the folder be
        // deleted.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}
