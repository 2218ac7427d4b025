using PriveLio.Application.Operations;

namespace PriveLio.StoreHost;

/// <summary>
/// Catches what the web stack misses. The host already sends a request's exception to its log; these hooks cover the rest — a
/// background service or worker that died (the process keeps running) and a fault on the ThreadPool (which takes the process down,
/// so it is recorded fatal and the service wrapper restarts it). The recorder writes synchronously with its own connection, so the
/// row is on disk even on the way out; restarting is the service wrapper's job, never this hook's.
/// </summary>
internal static class ProcessCrashHooks
{
    private static CrashRecorder? _current;
    private static int _installed;

    public static void Install(CrashRecorder recorder)
    {
        _current = recorder;
        if (Interlocked.Exchange(ref _installed, 1) == 1) return;
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) _current?.RecordFatal(ex, "store server");
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            _current?.Record(e.Exception.GetBaseException(), "background task");
            e.SetObserved();
        };
    }
}
