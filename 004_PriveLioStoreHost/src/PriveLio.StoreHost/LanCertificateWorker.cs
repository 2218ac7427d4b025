using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PriveLio.Application;
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using PriveLio.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace PriveLio.StoreHost;

/// <summary>
/// Moves the LAN certificate forward. Once every active till reports the next fingerprint, the store
/// switches to it. Each change is audited. Tills still on another certificate are reported by address.
/// </summary>
internal sealed class LanCertificateWorker : BackgroundService
{
    private readonly LanEndpoint lan;
    private readonly IServiceScopeFactory scopes;
    private readonly IClock clock;
    private readonly ILogger<LanCertificateWorker> log;

    public LanCertificateWorker(LanEndpoint lan, IServiceScopeFactory scopes, IClock clock, ILogger<LanCertificateWorker> log)
    {
        this.lan = lan;
        this.scopes = scopes;
        this.clock = clock;
        this.log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        if (lan.Store is not LanCertificateStore store)
            return;

        try
        {
            await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);
            while (!stoppingToken.IsCancellationRequested)
            {
                try { await RunOnceAsync(store, stoppingToken); }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    log.LogError(ex, "The LAN certificate check failed; it runs again in a minute.");
                }
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { }
    }

    /// <summary>
    /// One pass. It finds which tills are on the next certificate and advances the store. It records
    /// any change and reports the tills left on another certificate.
    /// </summary>
    public async Task RunOnceAsync(LanCertificateStore store, CancellationToken ct)
    {
        await using var scope = scopes.CreateAsyncScope();
        var db = scope.ServiceProvider.GetRequiredService<IStoreDb>();

        var settings = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);

        var lanes = await db.Devices.AsNoTracking()
            .Where(d => d.Kind == DeviceKind.Terminal && d.Status == DeviceStatus.Active)
            .Select(d => new { d.Id, d.CertificateFingerprint, d.LastSeenAddress })
            .ToListAsync(ct);

        var next = store.NextFingerprint;
        var before = store.CurrentFingerprint;
        var change = store.Tick(clock.UtcNow, next is not null && lanes.All(t => string.Equals(t.CertificateFingerprint, next, StringComparison.OrdinalIgnoreCase)));

        if (change != LanCertificateChange.None && settings is not null)
        {
            var described = store.Describe();
            await scope.ServiceProvider.GetRequiredService<UnitOfWork>().WriteAsync(async () =>
            {
                // Tills with no pinned fingerprint are pinned to the certificate that was current before the switch.
                if (change.HasFlag(LanCertificateChange.Switched))
                    foreach (var lane in await db.Devices.Where(d => d.Kind == DeviceKind.Terminal && d.CertificateFingerprint == null).ToListAsync(ct))
                        lane.CertificateFingerprint = before;

                scope.ServiceProvider.GetRequiredService<Audit>().Record(null, settings.TenantId,
                    change.HasFlag(LanCertificateChange.Switched) ? "lan.certificate_switched"
                        : change.HasFlag(LanCertificateChange.Announced) ? "lan.certificate_announced" : "lan.certificate_previous_dropped",
                    nameof(Branch), settings.BranchId, new { Before = before },
                    new { Current = described.Current?.Fingerprint, Next = described.Next?.Fingerprint, described.SwitchAtUtc, described.PreviousUntilUtc });
                return true;
            }, ct);
            log.LogInformation("LAN certificate: {Change} (current {Fingerprint})", change, described.Current?.Fingerprint);

            // The tills are read again, because the write above may have pinned some of them.
            lanes = await db.Devices.AsNoTracking()
                .Where(d => d.Kind == DeviceKind.Terminal && d.Status == DeviceStatus.Active)
                .Select(d => new { d.Id, d.CertificateFingerprint, d.LastSeenAddress })
                .ToListAsync(ct);
        }

        // These are the tills whose fingerprint is not the current certificate, listed by their last known address.
        var current = store.CurrentFingerprint;
        store.SetLeftBehind(lanes.Where(t => t.LastSeenAddress is not null
            && !string.Equals(t.CertificateFingerprint, current, StringComparison.OrdinalIgnoreCase))
            .Select(t => t.LastSeenAddress)!);
    }
}
