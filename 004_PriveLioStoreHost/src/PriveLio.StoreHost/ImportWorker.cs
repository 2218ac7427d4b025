using PriveLio.Application.Imports;
using PriveLio.Application.Operations;

namespace PriveLio.StoreHost;

/// <summary>
/// Runs imports off the request that queued them, and again after a restart. The queue is in
/// memory on purpose - the durable copy of a job is the batch row, and unfinished batches are
/// queued again at start-up.
/// </summary>
internal sealed class ImportWorker : BackgroundService
{
    private readonly IServiceScopeFactory scopes;
    private readonly ImportQueue queue;
    private readonly ILogger<ImportWorker> log;
    private readonly CrashRecorder crashes;

    public ImportWorker(IServiceScopeFactory scopes, ImportQueue queue, ILogger<ImportWorker> log, CrashRecorder crashes)
    { this.scopes = scopes; this.queue = queue; this.log = log; this.crashes = crashes; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        await using (var scope = scopes.CreateAsyncScope())
        {
            foreach (var id in await scope.ServiceProvider.GetRequiredService<ImportService>().UnfinishedAsync(stoppingToken))
            {
                log.LogInformation("Resuming import {BatchId}", id);
                queue.Enqueue(id);
            }
        }

        await foreach (var id in queue.Reader.ReadAllAsync(stoppingToken))
        {
            try
            {
                // A scope per job, and the host's token for the life of the job: host shutdown
                // cancels the run rather than waiting for it to finish.
                await using var scope = scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<ImportService>().RunAsync(id, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; }
            catch (Exception ex)
            {
                // Anything that reaches here escaped the service's own handling and is therefore
                // a defect.
                log.LogError(ex, "Import {BatchId} could not run", id);
                crashes.Record(ex, "job: import");
            }
        }
    }
}
