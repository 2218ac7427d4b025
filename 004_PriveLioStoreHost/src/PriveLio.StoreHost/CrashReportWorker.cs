using PriveLio.Application.Operations;

namespace PriveLio.StoreHost;

/// <summary>
/// Writes the buffered store/device crashes and, on its own slow cadence, reports them to PriveLio (opt-out, best-effort — a
/// delivery failure is logged, never fatal, and the owner can switch it off). A failed pass waits a little and tries again:
/// crash handling must never break anything else.
/// </summary>
internal sealed class CrashReportWorker(IServiceScopeFactory scopes, CrashRecorder recorder, IConfiguration config, ILogger<CrashReportWorker> log)
    : BackgroundService
{
    private static readonly TimeSpan FlushEvery = TimeSpan.FromSeconds(5);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        var every = TimeSpan.FromMinutes(Math.Max(1, config.GetValue("Store:CrashReports:UploadMinutes", 15)));
        var nextUpload = DateTime.UtcNow + TimeSpan.FromMinutes(2);
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                if (recorder.HasWork)
                {
                    await using var scope = scopes.CreateAsyncScope();
                    var stored = await scope.ServiceProvider.GetRequiredService<CrashReportService>().FlushAsync(stoppingToken);
                    if (stored > 0)
                        nextUpload = (nextUpload < DateTime.UtcNow + TimeSpan.FromMinutes(1)) ? nextUpload : DateTime.UtcNow + TimeSpan.FromMinutes(1);
                }
                if (DateTime.UtcNow >= nextUpload)
                {
                    nextUpload = DateTime.UtcNow + every;
                    await using var scope = scopes.CreateAsyncScope();
                    var crashes = scope.ServiceProvider.GetRequiredService<CrashReportService>();
                    var result = await crashes.UploadAsync(stoppingToken);
                    if (result.Sent > 0)
                        log.LogInformation("Sent {Count} crash report(s) to the PriveLio team.", result.Sent);
                    await crashes.PruneAsync(stoppingToken);
                }
                await Task.Delay(FlushEvery, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Crash reports could not be stored or sent; trying again shortly.");
                try { await Task.Delay(TimeSpan.FromSeconds(30), stoppingToken); }
                catch (OperationCanceledException) { break; }
            }
        }
        // On the way down, keep whatever happened since the last flush — stopping must not lose a crash with it.
        try
        {
            await using var scope = scopes.CreateAsyncScope();
            await scope.ServiceProvider.GetRequiredService<CrashReportService>().FlushAsync(CancellationToken.None);
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Crash reports could not be stored at shutdown.");
        }
    }
}
