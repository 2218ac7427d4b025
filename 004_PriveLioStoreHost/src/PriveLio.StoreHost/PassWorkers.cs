/*
 * Runs the host's unattended jobs. Each worker loops: wait, open a fresh DI scope, resolve one
 * application service, run one pass, then dispose the scope. A pass that throws is logged and
 * recorded, and the loop carries on with the next wait. Cancellation of the host's stopping token
 * during shutdown ends the loop. Subclasses decide only how long to wait and which service call
 * makes up the pass.
 */
using PriveLio.Application.Fiscal;
using PriveLio.Application.Licensing;
using PriveLio.Application.Operations;
using PriveLio.Application.Parties;
using PriveLio.Application.Settings;
using PriveLio.Infrastructure.Backups;

namespace PriveLio.StoreHost;

// The unattended passes the services leave to the host: each runs when its signal wakes it, or once a minute.
internal abstract class PassWorker(IServiceScopeFactory scopes, ILogger log, CrashRecorder crashes, string job)
    : BackgroundService
{
    /// <summary>
    /// The wait comes before every pass, including the first, so nothing runs until the first wait
    /// completes.
    /// </summary>
    protected abstract Task WaitAsync(CancellationToken ct);

    /// <summary>
    /// The provider belongs to a scope made for this one pass, so scoped services resolved from it
    /// last only for that pass.
    /// </summary>
    protected abstract Task PassAsync(IServiceProvider services, CancellationToken ct);

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                await WaitAsync(stoppingToken);
                // The scope is opened after the wait, so no scoped services are held while the
                // worker is idle.
                await using var scope = scopes.CreateAsyncScope();
                await PassAsync(scope.ServiceProvider, stoppingToken);
            }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
            {
                // The loop ends only when the host's own token was cancelled. A cancellation from
                // any other source falls through to the general handler and the loop continues.
                break;
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "The {Job} pass failed; it runs again in a minute.", job);
                // The crash entry is tagged with the job name, for example "job: fiscal" or "job:
                // cloud backup".
                crashes.Record(ex, "job: " + job);
            }
        }
    }
}

// Sends fiscal documents that are due (FiscalService.SubmitDueAsync, "the background scan").
internal sealed class FiscalWorker(IServiceScopeFactory scopes, ILogger<FiscalWorker> log, CrashRecorder crashes)
    : PassWorker(scopes, log, crashes, "fiscal")
{
    /// <summary>
    /// A plain delay with no signal, so due fiscal documents are scanned once per minute at most.
    /// </summary>
    protected override Task WaitAsync(CancellationToken ct) => Task.Delay(TimeSpan.FromMinutes(1), ct);

    protected override Task PassAsync(IServiceProvider services, CancellationToken ct)
        => services.GetRequiredService<FiscalService>().SubmitDueAsync(ct);
}

// Takes the scheduled backup when it is due, or when a closed shift asks for one.
internal sealed class BackupWorker(IServiceScopeFactory scopes, BackupSignal signal, ILogger<BackupWorker> log, CrashRecorder crashes)
    : PassWorker(scopes, log, crashes, "backup")
{
    protected override Task WaitAsync(CancellationToken ct) => signal.WaitAsync(TimeSpan.FromMinutes(1), ct);

    /// <summary>
    /// The shift-closed flag is read from the signal at pass time and handed to RunScheduledAsync
    /// as its first argument.
    /// </summary>
    protected override Task PassAsync(IServiceProvider services, CancellationToken ct)
        => services.GetRequiredService<BackupService>().RunScheduledAsync(signal.TakeShiftClosed(), ct);
}

// Carries waiting backup copies to the cloud.
internal sealed class CloudBackupWorker(IServiceScopeFactory scopes, CloudBackupSignal signal, ILogger<CloudBackupWorker> log, CrashRecorder crashes)
    : PassWorker(scopes, log, crashes, "cloud backup")
{
    protected override Task WaitAsync(CancellationToken ct) => signal.WaitAsync(TimeSpan.FromMinutes(1), ct);

    protected override Task PassAsync(IServiceProvider services, CancellationToken ct)
        => services.GetRequiredService<CloudBackupService>().RunOnceAsync(ct);
}

// Sends queued SMS reminders.
internal sealed class SmsReminderWorker(IServiceScopeFactory scopes, SmsSignal signal, ILogger<SmsReminderWorker> log, CrashRecorder crashes)
    : PassWorker(scopes, log, crashes, "SMS reminders")
{
    protected override Task WaitAsync(CancellationToken ct) => signal.WaitAsync(TimeSpan.FromMinutes(1), ct);

    protected override Task PassAsync(IServiceProvider services, CancellationToken ct)
        => services.GetRequiredService<SmsReminderService>().ProcessDueAsync(ct);
}

// Asks the cloud for a newer release every UpdateOptions.CheckIntervalHours, once the store is set up.
internal sealed class UpdateCheckWorker(IServiceScopeFactory scopes, UpdateOptions options, ILogger<UpdateCheckWorker> log, CrashRecorder crashes)
    : PassWorker(scopes, log, crashes, "update check")
{
    /// <summary>
    /// The wait is measured in hours. With CheckIntervalHours set to 6, the first check comes six
    /// hours after start. A value of 0 makes the delay finish at once.
    /// </summary>
    protected override Task WaitAsync(CancellationToken ct) => Task.Delay(TimeSpan.FromHours(options.CheckIntervalHours), ct);

    protected override async Task PassAsync(IServiceProvider services, CancellationToken ct)
    {
        // Enabled is checked on every pass, not at start, so the worker keeps waking while updates
        // are off. Setup status is queried only when Enabled is true.
        if (options.Enabled && (await services.GetRequiredService<Application.Identity.SetupService>().StatusAsync(ct)).IsConfigured)
            await services.GetRequiredService<UpdateService>().CheckNowAsync(ct);
    }
}
