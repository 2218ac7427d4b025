using System.Net.NetworkInformation;
using PriveLio.Application.Licensing;
using PriveLio.Application.Operations;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;

namespace PriveLio.StoreHost;

/// <summary>
/// Keeps the store in step with the cloud, and refreshes the licence and the announcements.
/// Connection-aware adaptive sync: online draining backs off to a heartbeat when
/// there is nothing to send, and pauses for SyncOptions.ResendPause while resending
/// so a large backlog cannot starve the terminal's own cloud traffic; a dead cloud backs off
/// exponentially to a ceiling; every short wait also waits for the OS
/// connectivity signal (SyncSignal), so sync is prompt after a network
/// change too.
/// </summary>
internal sealed class SyncWorker(IServiceScopeFactory scopes, SyncOptions options,
        IConfiguration config, ILogger<SyncWorker> log,
        CrashRecorder crashes, SyncSignal signal) : BackgroundService
{
    static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);
    static readonly TimeSpan Gather = TimeSpan.FromMilliseconds(500);   // coalesce write bursts into one round
    static readonly TimeSpan LicenceEvery = TimeSpan.FromHours(1);
    DateTime _licenceCheckedAt = DateTime.MinValue;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        NetworkAvailabilityChangedEventHandler available = (_, e) => { if (e.IsAvailable) signal.NetworkChanged(); };
        NetworkAddressChangedEventHandler address = (_, _) => signal.NetworkChanged();
        NetworkChange.NetworkAvailabilityChanged += available;
        NetworkChange.NetworkAddressChanged += address;
        try
        {
            await LoopAsync(stoppingToken);
        }
        finally
        {
            NetworkChange.NetworkAvailabilityChanged -= available;
            NetworkChange.NetworkAddressChanged -= address;
        }
    }

    async Task LoopAsync(CancellationToken stoppingToken)
    {
        TimeSpan interval = TimeSpan.FromSeconds(
            Math.Max(1, config.GetValue("Store:SyncIntervalSeconds", 15)));
        TimeSpan delay = interval;
        DateTime next = DateTime.UtcNow + delay;
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (await signal.WaitAsync(next - DateTime.UtcNow, stoppingToken))
                {
                    if (signal.TakeNetworkChange()) delay = interval;    // connectivity changed: prove it now
                    else if (delay > interval && DateTime.UtcNow < next) continue; // only a batch signal: keep the backoff
                    await Task.Delay(Gather, stoppingToken);             // ... and let the rest of the burst land
                }
            }
            catch (OperationCanceledException) { break; }

            try
            {
                await using var scope = scopes.CreateAsyncScope();
                SyncResultDto r = await scope.ServiceProvider.GetRequiredService<CloudSyncService>()
                    .SyncOnceAsync(stoppingToken);
                delay = r.State switch
                {
                    // keep draining while there is work; a plain heartbeat shows up every interval
                    "connected" when r.Sent >= options.BatchSize => TimeSpan.FromMilliseconds(200),
                    "connected" when r.Resending => options.ResendPause,  // yield to live sends, then resume
                    "connected" => interval,                              // caught up; heartbeat
                    "not_connected" or "paused" => interval,              // polite re-check for credentials/settings
                    "licence_only" or "cloud_expired" => MaxBackoff,      // hard-down states: check rarely
                    _ => Backoff(delay, interval)                         // error: transport trouble, back off
                };
                if (r.State == "error")
                    log.LogWarning("Cloud sync did not complete: {Detail} Next attempt in {Delay}.",
                        (r.Detail ?? "no reason given").TrimEnd('.') + ".", delay);
                if (DateTime.UtcNow - _licenceCheckedAt >= LicenceEvery)
                {
                    var licence = await scope.ServiceProvider.GetRequiredService<LicenceService>()
                        .RefreshAsync(stoppingToken);
                    _licenceCheckedAt = DateTime.UtcNow;
                    await scope.ServiceProvider.GetRequiredService<AnnouncementService>().RefreshAsync(stoppingToken);
                    if (!licence.CanPost)
                        log.LogWarning("Licence: {State}. {Detail}", licence.State, licence.Detail);
                }
            }
            catch (Exception ex) when (!stoppingToken.IsCancellationRequested)
            {
                delay = Backoff(delay, interval);
                log.LogWarning(ex, "Cloud sync failed. Next attempt in {Delay}.", delay);
                crashes.Record(ex, "job: cloud sync");
            }
            next = DateTime.UtcNow + delay;
        }
    }

    static TimeSpan Backoff(TimeSpan current, TimeSpan interval) =>
        TimeSpan.FromTicks(Math.Min(MaxBackoff.Ticks, Math.Max(interval.Ticks, current.Ticks * 2)));
}
