using System.IO;
using System.Globalization;
using PriveLio.Domain.Scales;
using PriveLio.Hardware.Scales;

namespace PriveLio.Desktop.Services;

/// <summary>One captured weight: the admissions check, plus the reading it was taken from when the check passed.</summary>
public sealed record ScaleTake(ScaleCheck Check, ScaleReading? Reading);

/// <summary>Everything the till knows about this PC's scale, in one place, for Settings › Scales › Diagnostics:
/// what the adapter says, and how many dropped and malformed frames the serial adapter has counted.</summary>
public sealed record ScaleDiagnostics(
    string State,
    string? LastError,
    int? Dropped,
    int? Malformed,
    IReadOnlyList<string> Frames,
    string Parser,
    bool Documented);

/// <summary>
/// THE scale on this PC. It connects the device the terminal's own settings name (<c>TerminalSettings.Scale</c>),
/// keeps the newest reading from the adapter's <see cref="IScaleAdapter.ReadingReceived"/>, turns it into a
/// capture check, and reports the scale's state for the overlay and the settings page.
/// </summary>
public sealed class TillScale : IAsyncDisposable
{
    private static readonly TimeSpan StopWait = TimeSpan.FromSeconds(1.5);
    private static readonly TimeSpan SimulatorEvery = TimeSpan.FromMilliseconds(500);

    private readonly TerminalSettings _settings;
    private readonly Func<ScaleDeviceSettings, ScaleConnection> _connect;
    private readonly Action<Action> _post;
    private readonly TimeProvider _clock;
    private readonly SemaphoreSlim _gate = new(1, 1);

    private ScaleConnection? _connection;
    private ScaleDeviceSettings? _running;
    private ScaleGuardOptions _options = ScaleGuardOptions.Default;
    private ScaleCapture _capture = new(0.005m);
    private SoftwareStability? _stability;
    private ITimer? _simulatorStream;
    private Action<ScaleReading>? _onReading;
    private (decimal? Kg, bool Stable, bool Overload) _simulated;

    /// <summary>Production construction: the till's own connect, UI-thread delivery and the system clock. Tests use
    /// the full constructor below, which injects the connect delegate, the dispatcher and the clock instead.</summary>
    public TillScale(TerminalSettings settings)
        : this(settings, Connect, OnScreen, TimeProvider.System)
    {
    }

    public TillScale(TerminalSettings settings, Func<ScaleDeviceSettings, ScaleConnection> connect, Action<Action> post, TimeProvider clock)
    {
        _settings = settings;
        _connect = connect;
        _post = post;
        _clock = clock;
    }

    /// <summary>Raised on the UI thread whenever anything that <see cref="Status"/> shows has changed.</summary>
    public event Action? Changed;

    /// <summary>Whether the till wants a scale at all.</summary>
    public bool IsConfigured => _settings.Scale is { Kind: not ScaleDeviceKind.None };

    /// <summary>Whether a connection is open.</summary>
    public bool IsRunning => _connection is not null;

    /// <summary>True when readings come from the simulator, so the till can draw its simulator controls.</summary>
    public bool IsSimulator => _connection?.Adapter is { IsPhysical: false };

    /// <summary>True when the connected source is actually parsed for weights. False for a source read by the
    /// <see cref="RawCaptureParser"/>, which only records frames: such a source acquires no weights, so "Type the
    /// weight" is the only honest instruction.</summary>
    public bool ReadsWeights => _connection?.Adapter is { Parser: var frames } && frames is not RawCaptureParser;

    /// <summary>True when a truly-parsing physical source is connected.</summary>
    public bool WeighsHere => _connection?.Adapter is { IsPhysical: true, State: ScaleAdapterState.Connected }
        && ReadsWeights;

    /// <summary>Why configured hardware could not be brought up at start, for the overlay and the setup page; null
    /// when it came up.</summary>
    public string? StartProblem { get; private set; }

    public ScaleGuardOptions Options => _options;

    public async Task StartAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var wanted = _settings.Scale;
            if (_connection is not null && wanted == _running)
            {
                return; // already running this exact configuration
            }

            await StopCoreAsync();
            StartProblem = null;

            if (wanted is null || wanted.Kind == ScaleDeviceKind.None)
            {
                return; // configured without a scale: capture keys are simply inactive
            }

            if (wanted.Problem() is (_, var message))
            {
                StartProblem = message;
                return; // the settings themselves are invalid: explain, run nothing
            }

            ScaleConnection connection;
            try
            {
                connection = _connect(wanted);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or IOException or UnauthorizedAccessException)
            {
                StartProblem = ex.Message;
                return;
            }

            _connection = connection;
            _running = wanted;
            _options = wanted.GuardOptions();
            _capture = new ScaleCapture(wanted.ResolutionKg);
            _stability = wanted.SoftwareStability
                ? new SoftwareStability(wanted.StableSamples, wanted.ResolutionKg)
                : null;
            _simulated = (null, true, false);

            var adapter = connection.Adapter;
            _onReading = reading => _post(() => Observe(adapter, reading));
            adapter.ReadingReceived += _onReading;
            adapter.StateChanged += OnState;
            await adapter.StartAsync();

            if (!connection.Adapter.IsPhysical)
            {
                // A simulator has no hardware to pace it, so a ticker re-delivers its current state as fresh samples.
                _simulatorStream = _clock.CreateTimer(_ => _post(StreamSimulator), null, SimulatorEvery, SimulatorEvery);
            }
        }
        finally
        {
            _gate.Release();
            Raise();
        }
    }

    /// <summary>Stop and bring this till's scale up again, so a changed setting takes effect even when the
    /// configuration compares equal to the running one.</summary>
    public async Task RestartAsync()
    {
        await StopAsync();
        await StartAsync();
    }

    public async Task StopAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await StopCoreAsync();
        }
        finally
        {
            _gate.Release();
            Raise();
        }
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    /// <summary>Arms capture again (Weigh again, Shift+F3), so the weight on the pan can be captured once more.</summary>
    public void Rearm()
    {
        _capture.Rearm();
        Raise();
    }

    /// <summary>THE F3 attempt: the check on the current weight, and for a weight that passes, the exact reading it
    /// was taken from.</summary>
    public ScaleTake Capture()
    {
        var adapter = _connection?.Adapter;
        if (adapter is null)
        {
            return new ScaleTake(ScaleCheck.Fail("scale.no_reading", "No scale is running on this PC. Type the weight."), null);
        }

        if (!ReadsWeights)
        {
            // A source is running but is not acquiring weights: say so plainly, so the operator types the weight.
            return new ScaleTake(ScaleCheck.Fail("scale.capture_only", "PriveLio does not read weights from this scale yet. Type the weight in QTY."), null);
        }

        var reading = adapter.Latest;
        var check = _capture.Capture(Check(reading));
        Raise();
        return new ScaleTake(check, check.Ok ? reading : null);
    }

    /// <summary>The admissions check on the newest reading WITHOUT attempting a capture.</summary>
    public ScaleCheck Peek()
    {
        var adapter = _connection?.Adapter;
        return adapter is null || !ReadsWeights
            ? ScaleCheck.Fail("scale.no_reading", "No weight can be read from this scale.")
            : Check(adapter.Latest);
    }

    /// <summary>Drive the simulator. Ignored when the connected device is real hardware.</summary>
    public void Simulate(decimal? kg, bool stable = true, bool overload = false)
    {
        if (_connection?.Adapter is not SimulatedScaleAdapter sim)
        {
            return;
        }

        _simulated = (kg, stable, overload);
        sim.Set(kg, stable, overload);
        Raise();
    }

    /// <summary>What the overlay and the header ribbons show about the live scale: state, measuring, captured, moving.</summary>
    public ScaleStatus Status()
    {
        if (!IsConfigured)
        {
            return ScaleStatus.None;
        }

        var id = _settings.Scale!.DeviceId;
        var adapter = _connection?.Adapter;
        if (adapter is null)
        {
            // Configured, but nothing runs: say WHY instead of silently measuring nothing. "Starting…" is the brief
            // window before the first attempt lands.
            return StartProblem is null
                ? new ScaleStatus(true, false, false, false, id, "Starting…", "muted", null, null, false, true, null)
                : new ScaleStatus(true, false, false, false, id, "Not set up", "danger", null,
                    $"The scale on this PC is not set up: {StartProblem} (Settings › Scales)", false, true, null);
        }

        var simulator = !adapter.IsPhysical;
        var parses = ReadsWeights; // a recording-only source is reported but not acquiring weights
        var (state, color) = adapter.State switch
        {
            ScaleAdapterState.Connected => ("Connected", "success"),
            ScaleAdapterState.Connecting => ("Connecting…", "info"),
            ScaleAdapterState.Disconnected => ("Disconnected", "danger"),
            _ => ("Stopped", "muted"),
        };

        if (adapter.State == ScaleAdapterState.Disconnected)
        {
            var last = adapter.LastError?.Length > 0 ? $" ({adapter.LastError.TrimEnd('.')})" : string.Empty;
            return new ScaleStatus(true, true, simulator, parses, adapter.DeviceId, state, color, null,
                $"The scale is not connected{last}. PriveLio keeps trying by itself; check the cable and that the scale is on, or type the weight.",
                false, _capture.Armed, adapter.LastError);
        }

        // A recording-only source (RawCaptureParser) has no weight to show, measure or capture: say plainly that
        // this source only records.
        if (!parses)
        {
            return new ScaleStatus(true, true, simulator, false, adapter.DeviceId, state, color, null,
                "Recording this scale's messages for setup (Settings › Scales). PriveLio does not read weights from it yet: type the weight in QTY.", false, _capture.Armed, adapter.LastError);
        }

        if (adapter.State != ScaleAdapterState.Connected)
        {
            // Not connected yet: the state word alone tells the story.
            return new ScaleStatus(true, true, simulator, true, adapter.DeviceId, state, color, null, null, false, _capture.Armed, adapter.LastError);
        }

        var reading = adapter.Latest;
        var check = Check(reading); // the capture preview uses the SAME rule set F3 will use, armed or not
        var armed = _capture.Armed;
        var displayed = check.Ok ? check.NetKg : reading?.WeightKg;
        var note = check.Ok
            ? armed
                ? "Steady. Capture weight (F3) puts it on the selected loose item."
                : "Captured. Take the goods off the scale, or Weigh again (Shift+F3) for the same weight."
            : check.Message ?? "No weight.";

        if (check.Ok && _options.SoftwareStability && reading?.Stable is null)
        {
            // The scale sent no steady flag, so steadiness was judged in software; the note says so, because steady
            // is what permits F3 and must never read as the device's word.
            note += " Steadiness is judged by PriveLio (the scale does not say): check the scale's display before capturing.";
        }

        var (measure, colour) = check.Ok
            ? (armed ? "Steady" : "Captured", armed ? "success" : "info")
            : Words(check.Code);
        return new ScaleStatus(true, true, simulator, true, adapter.DeviceId, measure, colour,
            displayed is { } kg ? FormatKg(kg) : null, note,
            check.Ok && armed, armed, adapter.LastError);
    }

    /// <summary>The small word and colour each refusal code gets.</summary>
    public static (string Words, string Color) Words(string code) => code switch
    {
        "scale.unstable" => ("Moving", "warning"),
        "scale.stale" => ("No fresh reading", "warning"),
        "scale.zero" => ("Empty", "muted"),
        "scale.overload" => ("Overload", "danger"),
        "scale.error" => ("Scale error", "danger"),
        "scale.negative" => ("Below zero", "danger"),
        "scale.no_stable_flag" => ("No steady flag", "warning"),
        "scale.no_weight" => ("No weight", "warning"),
        _ => ("No reading", "warning"),
    };

    /// <summary>What Settings › Scales › Diagnostics shows.</summary>
    public ScaleDiagnostics Diagnostics()
    {
        var adapter = _connection?.Adapter;
        return adapter is null
            ? new ScaleDiagnostics(StartProblem is null ? "Not running" : "Not set up", StartProblem, null, null, Array.Empty<string>(), string.Empty, false)
            : new ScaleDiagnostics(adapter.State.ToString(), adapter.LastError, (adapter as SerialScaleAdapter)?.Dropped, (adapter as SerialScaleAdapter)?.Malformed, adapter.RecentFrames, adapter.Parser.Name, adapter.Parser.Documented);
    }

    public static string FormatKg(decimal kg) => $"{kg.ToString("0.000", CultureInfo.InvariantCulture)} kg";

    private ScaleCheck Check(ScaleReading? reading) => ScaleGuard.Check(reading, _clock.GetUtcNow(), _options, _stability?.Stable ?? false);

    /// <summary>Stop and close whatever IO the connection opened, off the calling thread: the underlying port's close
    /// can block for a second or two.</summary>
    private async Task StopCoreAsync()
    {
        _simulatorStream?.Dispose();
        _simulatorStream = null;

        var connection = _connection;
        if (connection is null)
        {
            return;
        }

        _connection = null;
        _running = null;
        connection.Adapter.ReadingReceived -= _onReading!;
        connection.Adapter.StateChanged -= OnState;
        _onReading = null;
        await Task.Run(async () =>
        {
            var stop = connection.Adapter.DisposeAsync().AsTask();
            if (await Task.WhenAny(stop, Task.Delay(StopWait)) != stop)
            {
                // The adapter's own close is wedged on blocking IO. Closing the source releases that IO, so the
                // adapter's wait can finish.
                try
                {
                    connection.Source?.Close();
                }
                catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException)
                {
                    // The final wait below stays bounded either way.
                }
            }

            try
            {
                await stop.WaitAsync(StopWait);
            }
            catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or TimeoutException or OperationCanceledException)
            {
                // The connection is going away on purpose.
            }
        });
    }

    /// <summary>A reading from the CURRENT adapter only: one still draining after a reconfigure must not feed the new
    /// configuration's stability count or capture.</summary>
    private void Observe(IScaleAdapter from, ScaleReading reading)
    {
        if (_connection?.Adapter != from)
        {
            return;
        }

        _stability?.Observe(reading);
        _capture.Observe(reading);
        Changed?.Invoke();
    }

    private void OnState() => Raise();

    /// <summary>Hop back onto the UI thread, then raise. The adapter can report from its own thread.</summary>
    private void Raise() => _post(() => Changed?.Invoke());

    private void StreamSimulator()
    {
        if (_connection?.Adapter is SimulatedScaleAdapter sim && _simulated.Kg is not null)
        {
            sim.Set(_simulated.Kg, _simulated.Stable, _simulated.Overload);
        }
    }

    /// <summary>Production connection: the simulator, or the terminal's own serial port read by the
    /// <see cref="RawCaptureParser"/>. Throws when no scale is chosen; the caller turns that into StartProblem.</summary>
    private static ScaleConnection Connect(ScaleDeviceSettings s)
    {
        switch (s.Kind)
        {
            case ScaleDeviceKind.Simulator:
                return new ScaleConnection(new SimulatedScaleAdapter(), Source: null);
            case ScaleDeviceKind.Serial:
                SerialByteSource io = new(s.Serial());
                return new ScaleConnection(new SerialScaleAdapter(s.DeviceId, io, ScaleFraming.Named(s.Framing), new RawCaptureParser()), io);
            default:
                throw new InvalidOperationException("No scale is chosen for this PC.");
        }
    }

    private static void OnScreen(Action action)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        dispatcher.BeginInvoke(action);
    }
}
