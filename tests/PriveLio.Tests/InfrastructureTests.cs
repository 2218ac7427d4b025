using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using PriveLio.Infrastructure.Persistence;
using Xunit;

namespace PriveLio.Tests;

public sealed class InfrastructureTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("privelio-infra-").FullName;
    private string DbPath => Path.Combine(_dir, "store.db");

    private StoreDbContext Open() => new(new DbContextOptionsBuilder<StoreDbContext>()
        .UseSqlite($"Data Source={DbPath}").AddInterceptors(new SqlitePragmaInterceptor()).Options);

    [Fact]
    public async Task A_fresh_database_gets_every_table_and_a_second_start_finds_nothing_pending()
    {
        await using (var db = Open())
        {
            Assert.False(db.Database.HasPendingModelChanges(),
                "The model changed since the baseline migration was generated: generate it again (dotnet ef, the design-time factory).");
            await db.Database.MigrateAsync();
            var tables = await db.Database.SqlQueryRaw<string>("SELECT name AS Value FROM sqlite_master WHERE type = 'table'").ToListAsync();
            Assert.Empty(db.Model.GetEntityTypes().Select(e => e.GetTableName()!).Except(tables));
            Assert.Contains("product_search", tables);
        }

        await using var again = Open();
        Assert.Empty(await again.Database.GetPendingMigrationsAsync());
    }

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}
