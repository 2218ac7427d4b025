using PriveLio.Application.Operations;
using PriveLio.Application.Scales;

namespace PriveLio.StoreHost;

/// <summary>
/// Unattended billing scales: every few seconds — or sooner, when signalled — claims the scales whose turn it is and
/// works them from a scope of its own (it must not capture the admin's JWT / manager PIN). A failed pass is logged and
/// recorded as a crash, and the loop runs again.
/// </summary>
internal sealed class BillingScaleWorker(IServiceScopeFactory scopes, BillingScaleSignal signal, BillingScaleOptions options, ILogger<BillingScaleWorker> log, CrashRecorder crashes)
    : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                var wake = await signal.WaitAsync(options.Tick, stoppingToken);
                await using var scope = scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<BillingScaleSync>().RunDueAsync(wake, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Billing scale work failed; it runs again shortly.");
                crashes.Record(ex, "job: billing scales");
            }
        }
    }
}
