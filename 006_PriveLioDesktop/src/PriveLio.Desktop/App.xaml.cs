/*
 * Starts the till: it installs a crash reporter and three global exception hooks, then either runs
 * one headless mode chosen by a command-line flag or shows the main window. The update helper runs
 * before the service container is built, while `--probe`, `--join` and `--snapshot` run after it,
 * each ending the process with the exit code its task returns. On the UI thread, unhandled
 * exceptions are marked handled and logged. Store API errors become shell toasts, and an
 * unreachable store flags the shell offline. Anything else is captured, shown in at most one
 * problem dialog at a time and queued for upload. On exit the scale is stopped, waiting at most
 * three seconds.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using PriveLio.Contracts;
using PriveLio.Desktop.ViewModels;
using PriveLio.Desktop.Views;

namespace PriveLio.Desktop;

public partial class App : Application
{
    /// <summary>
    /// The log lives under the terminal settings folder, and Log creates the `logs` subfolder
    /// before each write.
    /// </summary>
    private static readonly string LogPath = Path.Combine(Services.TerminalSettings.Folder, "logs", "desktop.log");
    private Services.CrashReporter _crashes = null!;
    private MainViewModel _main = null!;
    private Services.StoreApi _api = null!;
    /// <summary>
    /// These stay null until OnStartup reaches them, and in `--apply-update` mode they are never
    /// set, which is why OnExit pattern-tests `_scale` and OnUnhandled reads `_main` with `?.`.
    /// </summary>
    private Services.TillScale _scale = null!;
    /// <summary>
    /// Set while a problem dialog is open, so ShowProblem drops any later problem until the dialog
    /// closes.
    /// </summary>
    private bool _showingProblem;

    protected override void OnExit(ExitEventArgs e)
    {
        // Release the scale port before the process goes away.
        if (_scale is { } scale)
            System.Threading.Tasks.Task.Run(scale.StopAsync).Wait(TimeSpan.FromSeconds(3));
        base.OnExit(e);
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _crashes = new Services.CrashReporter(Services.TerminalSettings.Folder, Services.Installation.AppVersion);
        Services.CrashReporter.Current = _crashes;

        // Hooked before any mode branches, so failures in headless modes are captured too.
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            if (args.ExceptionObject is Exception ex)
            {
                Log(ex);
                // The process is going down here, so the exception is only logged and captured,
                // with no dialog.
                _crashes.Capture(ex, "app (closing)", false);
            }
        };
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            _crashes.Capture(args.Exception.GetBaseException(), "background task", false);
            // Marks the exception observed once it has been captured.
            args.SetObserved();
        };

        // The update helper: apply the update and exit without starting the till.
        if (e.Args.Contains("--apply-update"))
        {
            // With explicit shutdown, the exit code passed to Shutdown becomes the process exit
            // code. No window or service is created in this mode.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await Services.TillUpdateApplier.RunAsSystemAsync());
            return;
        }
        var services = new ServiceCollection()
            .AddSingleton(Services.TerminalSettings.Load())
            .AddSingleton(_crashes)
            .AddSingleton<Services.StoreApi>()
            .AddSingleton<Services.Session>()
            .AddSingleton<Services.CartStore>()
            .AddSingleton<Services.StoreHostLauncher>()
            .AddSingleton<Services.ReceiptPrinter>()
            .AddSingleton<Services.TillScale>(sp => new Services.TillScale(sp.GetRequiredService<Services.TerminalSettings>()))
            .AddSingleton<MainViewModel>()
            .BuildServiceProvider();
        // Resolved before the mode branches, so OnExit and SendCrashReportsAsync can use them in
        // every mode after this point.
        _api = services.GetRequiredService<Services.StoreApi>();
        _scale = services.GetRequiredService<Services.TillScale>();

        // `--probe <file>`: run the health probe without showing a window.
        if (e.Args.Contains("--probe"))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            // The last argument is taken as the file, so the path must come last: `--probe
            // out.json` probes into `out.json`.
            Shutdown(await Dev.Snapshot.ProbeAsync(e.Args[^1]));
            return;
        }
        // `--join`: join this till to its store non-interactively.
        if (e.Args.Contains("--join"))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await Dev.Snapshot.JoinAsync(services, e.Args));
            return;
        }
        var main = services.GetRequiredService<MainViewModel>();
        _main = main;
        _crashes.Where = main.Where; // last action / where the cashier was

        // `--snapshot <route> <file>`: render one screen without a window.
        if (e.Args.Contains("--snapshot"))
        {
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Shutdown(await Dev.Snapshot.RunAsync(e.Args, services));
            return;
        }

        var window = new MainWindow { DataContext = main };
        MainWindow = window;
        // Scaling is applied before Show, so the first frame already uses the configured UI scale.
        Services.Appearance.Apply(window, services.GetRequiredService<Services.TerminalSettings>().UiScalePercent);
        window.Show();
        // Starting runs with the window already visible.
        await main.StartAsync();
    }

    private void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        e.Handled = true; // a bug must never close the till
        Log(e.Exception);
        // Stays null before `_main` is set, or when the current screen is not a shell; the toasts
        // below are then skipped.
        var shell = _main?.Screen as ShellViewModel;
        // A call that carries the store's error code becomes a toast, not a crash report.
        if (e.Exception is Services.ApiException api)
        {
            // A status of 500 or more is an error toast, anything lower a warning: 503 shows as
            // Error, 409 as Warning.
            shell?.Notify(api.Message, api.Status >= 500 ? ToastKind.Error : ToastKind.Warning, api.Code);
            return;
        }
        if (e.Exception is Services.StoreUnreachableException)
        {
            if (shell is not null)
            {
                shell.StoreReachable = false;
                shell.Notify("The store server is not answering. Your work on this screen is kept.",
                    ToastKind.Error, "Check the store PC and the network cable.");
            }
            return;
        }
        // A null ticket skips the dialog, but the upload attempt below still runs.
        var ticket = _crashes.Capture(e.Exception);
        if (ticket is not null) ShowProblem(new ProblemDialogViewModel(ticket), shell);
        // Fire-and-forget; the handler returns without waiting for the upload.
        _ = SendCrashReportsAsync();
    }

    // Shows the problem screen in the shell when there is one, otherwise as a
    // window of its own; never two at once.
    private void ShowProblem(ProblemDialogViewModel dialog, ShellViewModel? shell)
    {
        if (_showingProblem) return;
        _showingProblem = true;
        if (shell is not null)
        {
            // Not awaited; ShowInShellAsync clears the flag when the shell dialog finishes.
            _ = ShowInShellAsync(shell, dialog);
            return;
        }
        try
        {
            // ShowDialog blocks in a nested message loop until the window closes, and the finally
            // then clears the flag.
            new ProblemWindow(dialog).ShowDialog();
        }
        catch (InvalidOperationException ex) when (ex is { })
        {
            Log(ex);
        }
        finally
        {
            _showingProblem = false;
        }
    }

    private async System.Threading.Tasks.Task ShowInShellAsync(ShellViewModel shell, ProblemDialogViewModel dialog)
    {
        try { await shell.ShowDialogAsync(dialog); }
        finally { _showingProblem = false; }
    }

    // Sends the pending crash reports when the store client is signed in.
    private async System.Threading.Tasks.Task SendCrashReportsAsync()
    {
        // When the client is missing or signed out, nothing is sent and SendPendingAsync is not
        // called.
        if (_api is { SignedIn: true })
            await _crashes.SendPendingAsync(_api.SubmitCrashReportsAsync);
    }

    private static void Log(Exception exception)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath)!);
            var report = CrashCapture.Describe(exception, "desktop", Services.Installation.AppVersion, null, DateTime.UtcNow);
            // Each entry holds a UTC timestamp, the bracketed reference derived from the report
            // fingerprint, the stack trace, and a blank line.
            File.AppendAllText(LogPath, $"{DateTime.UtcNow:O} [{CrashCapture.Reference(report.Fingerprint)}] {report.StackTrace}\n\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
