/*
 * Runs a minute loop that asks HeldBillService to expire held bills, logging how many were
 * discarded and recording failures without stopping the loop.
 */
using PriveLio.Application.Operations;
using PriveLio.Application.Trade;

namespace PriveLio.StoreHost;

// Minute tick that discards held bills whose hold has run out under the shop's rule.
internal sealed class HeldBillWorker(
    IServiceScopeFactory scopes, ILogger<HeldBillWorker> log, CrashRecorder crashes) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Waiting first means the first check runs a minute after start.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
                // A new scope per tick supplies HeldBillService and is disposed after each pass.
                await using var scope = scopes.CreateAsyncScope();
                var n = await scope.ServiceProvider.GetRequiredService<HeldBillService>().ExpireAsync(stoppingToken);
                if (n > 0)
                {
                    log.LogInformation("{Count} held bill(s) discarded by the shop's rule.", n);
                }
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException ends the loop rather than counting as a failure.
                break;
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Held bill check failed; it runs again in a minute.");
                crashes.Record(ex, "job: held bills");
            }
        }
    }
}
