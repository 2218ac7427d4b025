/*
 * Registers the store's infrastructure services for dependency injection: a scoped SQLite-backed
 * EF Core context, backup, restore and diagnostics services, a platform-specific secret protector,
 * and typed HTTP clients with fixed timeouts. The database path from the options drives both the
 * connection string and, off Windows, the key folder. Connection strings come from one helper, so
 * configuring the context and clearing the pool work on the same pool. NewerStoreDatabaseException
 * carries a list of migration names and names the last one in its message.
 */
using PriveLio.Application;
using PriveLio.Application.Fiscal;
using PriveLio.Application.Licensing;
using PriveLio.Application.Parties;
using PriveLio.Application.Payments;
using PriveLio.Application.Settings;
using PriveLio.Application.Sync;
using PriveLio.Infrastructure.Backups;
using PriveLio.Infrastructure.Cloud;
using PriveLio.Infrastructure.Fiscal;
using PriveLio.Infrastructure.Persistence;
using PriveLio.SecretProtection;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace PriveLio.Infrastructure;

public static class InfrastructureServiceCollectionExtensions
{
    public static IServiceCollection AddPriveLioInfrastructure(
        this IServiceCollection services, StoreDatabaseOptions options)
    {
        // Checking the path first makes a missing path fail here, before the key path is derived
        // from it.
        if (string.IsNullOrWhiteSpace(options.DatabasePath))
            throw new InvalidOperationException("Store:DatabasePath is not configured.");

        services.AddSingleton(options);

        services.AddDbContext<StoreDbContext>(
            o => Configure(o, options.DatabasePath),
            contextLifetime: ServiceLifetime.Scoped,
            optionsLifetime: ServiceLifetime.Scoped);
        // IStoreDb resolves to the same scoped context instance, so both share one change tracker
        // within a scope.
        services.AddScoped<IStoreDb>(sp => sp.GetRequiredService<StoreDbContext>());
        services.AddScoped<IProductSearch, SqliteProductSearch>();
        services.AddScoped<ILedgerQueries, SqliteLedgerQueries>();
        services.AddSingleton<StoreDatabase>();
        // TryAdd keeps any BackupOptions registered earlier; only when none exists does a default
        // instance apply.
        services.TryAddSingleton(new BackupOptions());
        // Keep, Every and CopyTo are copied once, when the singleton is first resolved.
        services.AddSingleton<BackupDefaults>(sp =>
        {
            var opts = sp.GetRequiredService<BackupOptions>();
            return new BackupDefaults { Keep = opts.Keep, Every = opts.Every, CopyTo = opts.CopyTo };
        });
        services.AddScoped<BackupService>();
        services.TryAddSingleton(new CloudBackupOptions());
        services.AddSingleton<CloudBackupSignal>();
        services.AddScoped<CloudBackupService>();
        services.AddScoped<RestoreService>();
        services.AddScoped<DiagnosticsService>();
        // Off Windows, keys sit in a "keys" folder beside the database, so /data/store.db gives
        // /data/keys.
        if (OperatingSystem.IsWindows()) services.AddSingleton<ISecretProtector, DpapiSecretProtector>();
        else services.AddSingleton<ISecretProtector>(new DataProtectionSecretProtector(
            Path.Combine(Path.GetDirectoryName(Path.GetFullPath(options.DatabasePath))!, "keys")));
        // All four interfaces use HttpCloudClient, each registration with its own timeout.
        services.AddHttpClient<ICloudClient, HttpCloudClient>(c => c.Timeout = TimeSpan.FromSeconds(30));
        services.AddHttpClient<IEntitlementClient, HttpCloudClient>(c => c.Timeout = TimeSpan.FromSeconds(30));
        services.AddHttpClient<IGatewayNoticeSender, HttpCloudClient>(c => c.Timeout = TimeSpan.FromSeconds(15));
        services.AddHttpClient<IUpdateClient, HttpCloudClient>(c => c.Timeout = TimeSpan.FromSeconds(60));
        services.TryAddSingleton(new SendPkOptions());
        services.AddHttpClient<SendPkClient>(c => c.Timeout = TimeSpan.FromSeconds(30)).RemoveAllLoggers();
        services.TryAddSingleton(new PralOptions());
        // The HttpClient itself never times out, and its primary handler is built from the
        // registered PralOptions.
        services.AddHttpClient<IPralTransport, PralHttpTransport>(c => c.Timeout = Timeout.InfiniteTimeSpan)
            .ConfigurePrimaryHttpMessageHandler(sp => PralHttpTransport.CreateHandler(sp.GetRequiredService<PralOptions>()));
        return services;
    }

    /// <summary>
    /// ReleasePool must build the same string, because ClearPool clears only the pool for the
    /// connection's string.
    /// </summary>
    internal static string ConnectionString(string path) =>
        new SqliteConnectionStringBuilder { DataSource = path, Pooling = true }.ToString();

    public static void ReleasePool(string path)
    {
        using var conn = new SqliteConnection(ConnectionString(path));
        // Clearing the pool closes idle pooled connections so they no longer hold the database
        // file open.
        SqliteConnection.ClearPool(conn);
    }

    internal static void Configure(this DbContextOptionsBuilder o, string path)
    {
        o.UseSqlite(ConnectionString(path), sqlite => sqlite.UseQuerySplittingBehavior(QuerySplittingBehavior.SingleQuery))
            .AddInterceptors(new SqlitePragmaInterceptor());
    }
}

public sealed class NewerStoreDatabaseException : InvalidOperationException
{
    public IReadOnlyList<string> UnknownMigrations { get; }

    /// <summary>
    /// The list must not be empty, since unknown[^1] reads its last entry for the message.
    /// </summary>
    public NewerStoreDatabaseException(string path, IReadOnlyList<string> unknown)
        : base($"The store database at {path} was upgraded by a newer PriveLio ({unknown[^1]}). Update PriveLio on this PC first.")
        => UnknownMigrations = unknown;
}
