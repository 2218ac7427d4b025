/*
 * Makes sure a store server answers at the client's address, starting one on this PC if needed.
 * EnsureRunningAsync probes first. For a loopback address it then starts the installed service or,
 * when there is none, launches the host executable found beside the app or in a build folder up
 * the tree. WaitAsync then probes every 250 ms until the server answers or a minute passes.
 */
using System.Diagnostics;
using System.IO;

namespace PriveLio.Desktop.Services;

public sealed class StoreHostLauncher
{
    /// <summary>
    /// Each probe gives up after three seconds.
    /// </summary>
    public static readonly TimeSpan ProbeTimeout = TimeSpan.FromSeconds(3);

    public static readonly TimeSpan StartDeadline = TimeSpan.FromMinutes(1);

    private readonly StoreApi _api;

    public StoreHostLauncher(StoreApi api)
    {
        _api = api;
    }

    public Task<bool> AnswersAsync() => _api.AnswersAsync(ProbeTimeout);

    public async Task<bool> EnsureRunningAsync(Action<string>? progress, CancellationToken ct)
    {
        if (await AnswersAsync())
        {
            return true;
        }

        // Nothing can be started for a remote address, so the first failed probe is final.
        if (!_api.BaseAddress.IsLoopback)
        {
            return false;
        }

        if (Installation.ServiceInstalled)
        {
            // A service that fails to start ends the attempt without any waiting.
            if (!Installation.StartService())
            {
                return false;
            }
        }
        else
        {
            var executable = FindExecutable();

            if (executable is null)
            {
                return false;
            }

            // An optional database path from the environment; a non-empty value is passed as a
            // command-line setting.
            var database = Environment.GetEnvironmentVariable("PRIVELIO_STORE_DB");

            var start = new ProcessStartInfo(executable)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(executable),
            };

            if (database is { Length: > 0 })
            {
                start.ArgumentList.Add($"--Store:DatabasePath={database}");
            }

            // The process is started but not tracked. Success is judged only by the store
            // answering.
            Process.Start(start);
        }

        // Captured for the progress text.
        var address = _api.BaseAddress;

        return await WaitAsync(
            _ => AnswersAsync(),
            StartDeadline,
            elapsed =>
            {
                progress?.Invoke(
                    $"Starting the store server on this PC ({address})… " +
                    $"{elapsed.TotalSeconds:0} s");
            },
            ct);
    }

    /// <summary>
    /// Probes until answers returns true, pausing 250 ms before each probe and reporting progress
    /// before each pause. The deadline and the caller's token share one linked source, and either
    /// one cancelling ends the wait with false. WaitAsync on the probe keeps a hung probe from
    /// running past the deadline. With a one-minute deadline there are at most about 240 probes.
    /// </summary>
    public static async Task<bool> WaitAsync(
        Func<CancellationToken, Task<bool>> answers,
        TimeSpan deadline,
        Action<TimeSpan>? progress,
        CancellationToken ct)
    {
        var started = Stopwatch.StartNew();
        using var attempt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        attempt.CancelAfter(deadline);

        try
        {
            for (;;)
            {
                progress?.Invoke(started.Elapsed);
                await Task.Delay(TimeSpan.FromMilliseconds(250), attempt.Token);

                if (await answers(attempt.Token).WaitAsync(attempt.Token))
                {
                    return true;
                }
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    private static string? FindExecutable()
    {
        var beside = Path.Combine(AppContext.BaseDirectory, "storehost", "PriveLio.StoreHost.exe");

        if (File.Exists(beside))
        {
            return beside;
        }

        // Walks up from the app folder. The first folder found with the host project's bin folder
        // decides: the result is its newest executable by write time, or null if it holds none.
        for (var folder = new DirectoryInfo(AppContext.BaseDirectory);
             folder is not null;
             folder = folder.Parent)
        {
            var build = Path.Combine(folder.FullName, "PriveLio.StoreHost", "bin");

            if (Directory.Exists(build))
            {
                return Directory.EnumerateFiles(build, "PriveLio.StoreHost.exe",
                                                SearchOption.AllDirectories)
                                .OrderByDescending(File.GetLastWriteTimeUtc)
                                .FirstOrDefault();
            }
        }

        return null;
    }
}
