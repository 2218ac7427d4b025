using System.Globalization;
using System.IO.Ports;
using System.Text.RegularExpressions;
using PriveLio.Domain.Scales;

namespace PriveLio.Hardware.Scales;

/// <summary>How a till scale marks its messages: an optional start byte, the terminator, the longest message.</summary>
public sealed record ScaleFraming(byte? Start, byte[] End, int MaxLength)
{
    /// <summary>The framings the settings name: crlf, cr, stx-etx, stx-cr.</summary>
    public static ScaleFraming Named(string name) => name switch
    {
        "crlf" => new(null, [0x0D, 0x0A], 64),
        "cr" => new(null, [0x0D], 64),
        "stx-etx" => new(0x02, [0x03], 64),
        "stx-cr" => new(0x02, [0x0D], 64),
        _ => throw new ArgumentException($"'{name}' is not a framing: crlf, cr, stx-etx or stx-cr.", nameof(name)),
    };
}

/// <summary>A serial port and how it is set.</summary>
public sealed partial record SerialSettings(string Port, int BaudRate, Parity Parity, int DataBits, StopBits StopBits, Handshake Handshake)
{
    public static IReadOnlyList<int> BaudRates { get; } = [1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200];

    /// <summary>The serial ports this PC has now, in order (COM2 before COM10).</summary>
    public static IReadOnlyList<string> Ports() =>
        SerialPort.GetPortNames().Distinct()
            .OrderBy(p => p.TrimEnd("0123456789".ToCharArray()), StringComparer.Ordinal)
            .ThenBy(p => int.TryParse(p.AsSpan(p.TrimEnd("0123456789".ToCharArray()).Length), out var n) ? n : 0)
            .ToList();

    /// <summary>What is wrong with the settings, or null.</summary>
    public string? Problem()
    {
        if (string.IsNullOrWhiteSpace(Port)) return "Choose the port the scale is on.";
        if (!(OperatingSystem.IsWindows() ? ComName().IsMatch(Port) : Port.StartsWith("/dev/", StringComparison.Ordinal)))
            return $"{Port} is not the name of a serial port ({(OperatingSystem.IsWindows() ? "COM1, COM2, …" : "/dev/ttyUSB0, /dev/ttyS0, …")}).";
        if (!BaudRates.Contains(BaudRate)) return $"{BaudRate} is not a baud rate a scale uses.";
        if (DataBits is not (7 or 8)) return "Data bits are 7 or 8.";
        return null;
    }

    [GeneratedRegex("^COM[1-9][0-9]{0,2}$")]
    private static partial Regex ComName();
}

public enum ScaleAdapterState { Disconnected, Connecting, Connected }

/// <summary>Turns one framed message of a scale into a reading.</summary>
public interface IScaleParser
{
    string Name { get; }

    /// <summary>Whether the format comes from the maker's document.</summary>
    bool Documented { get; }

    /// <summary>The reading a message carries, or null for a message that carries none.</summary>
    ScaleReading? Parse(string deviceId, string frame, DateTimeOffset at);
}

/// <summary>Records a scale's messages for setup and reads no weights from them.</summary>
public sealed class RawCaptureParser : IScaleParser
{
    public string Name => "Raw capture";

    public bool Documented => true;

    public ScaleReading? Parse(string deviceId, string frame, DateTimeOffset at) => null;
}

/// <summary>Where a scale's bytes come from.</summary>
public interface IScaleByteSource
{
    void Open();

    ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct);

    /// <summary>Closes the source; a read waiting on it ends.</summary>
    void Close();
}

public sealed class SerialByteSource(SerialSettings settings) : IScaleByteSource
{
    private SerialPort? _port;

    public void Open()
    {
        Close();
        var port = new SerialPort(settings.Port, settings.BaudRate, settings.Parity, settings.DataBits, settings.StopBits)
        {
            Handshake = settings.Handshake,
            ReadTimeout = SerialPort.InfiniteTimeout,
        };
        port.Open();
        _port = port;
    }

    public ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct) =>
        (_port ?? throw new InvalidOperationException($"{settings.Port} is not open.")).BaseStream.ReadAsync(buffer, ct);

    public void Close()
    {
        var port = Interlocked.Exchange(ref _port, null);
        if (port is null) return;
        try { port.Close(); }
        catch (IOException) { }
        port.Dispose();
    }
}

/// <summary>A till scale: its readings, its state, and the messages it sent last.</summary>
public interface IScaleAdapter : IAsyncDisposable
{
    event Action<ScaleReading> ReadingReceived;

    event Action StateChanged;

    bool IsPhysical { get; }

    ScaleAdapterState State { get; }

    string DeviceId { get; }

    string? LastError { get; }

    ScaleReading? Latest { get; }

    IReadOnlyList<string> RecentFrames { get; }

    IScaleParser Parser { get; }

    Task StartAsync();
}

/// <summary>
/// A scale on a byte source: frames the bytes with <see cref="ScaleFrameBuffer"/>, parses each frame, and
/// opens the source again after it fails, every <see cref="RetryEvery"/>.
/// </summary>
public sealed class SerialScaleAdapter(string deviceId, IScaleByteSource source, ScaleFraming framing, IScaleParser parser) : IScaleAdapter
{
    private static readonly TimeSpan RetryEvery = TimeSpan.FromSeconds(3);
    private const int FramesKept = 20;

    private readonly ScaleFrameBuffer _buffer = new(framing);
    private readonly Queue<string> _frames = new();
    private readonly CancellationTokenSource _stop = new();
    private Task? _loop;

    public event Action<ScaleReading>? ReadingReceived;

    public event Action? StateChanged;

    public bool IsPhysical => true;

    public ScaleAdapterState State { get; private set; } = ScaleAdapterState.Disconnected;

    public string DeviceId => deviceId;

    public string? LastError { get; private set; }

    public ScaleReading? Latest { get; private set; }

    public IReadOnlyList<string> RecentFrames { get { lock (_frames) return _frames.ToArray(); } }

    public IScaleParser Parser => parser;

    public int Dropped => _buffer.Dropped;

    public int Malformed => _buffer.Malformed;

    public Task StartAsync()
    {
        _loop ??= Task.Run(() => RunAsync(_stop.Token));
        return Task.CompletedTask;
    }

    private async Task RunAsync(CancellationToken ct)
    {
        var chunk = new byte[256];
        while (!ct.IsCancellationRequested)
        {
            try
            {
                SetState(ScaleAdapterState.Connecting);
                source.Open();
                LastError = null;
                SetState(ScaleAdapterState.Connected);
                while (!ct.IsCancellationRequested)
                {
                    var read = await source.ReadAsync(chunk, ct);
                    if (read == 0) throw new IOException("The scale's port closed.");
                    foreach (var frame in _buffer.Append(chunk.AsSpan(0, read)))
                        Received(frame);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                LastError = ex.Message;
                source.Close();
                SetState(ScaleAdapterState.Disconnected);
                try { await Task.Delay(RetryEvery, ct); }
                catch (OperationCanceledException) { break; }
            }
            catch (OperationCanceledException) { break; }
        }
    }

    private void Received(string frame)
    {
        lock (_frames)
        {
            _frames.Enqueue(frame);
            while (_frames.Count > FramesKept) _frames.Dequeue();
        }
        if (parser.Parse(deviceId, frame, DateTimeOffset.UtcNow) is not { } reading) return;
        Latest = reading;
        ReadingReceived?.Invoke(reading);
    }

    private void SetState(ScaleAdapterState state)
    {
        if (State == state) return;
        State = state;
        StateChanged?.Invoke();
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        source.Close();
        if (_loop is not null) await _loop;
        SetState(ScaleAdapterState.Disconnected);
        _stop.Dispose();
    }
}

/// <summary>
/// A scale that is not there: <see cref="Set"/> puts a weight on its pan. Each weight goes out as a message
/// in the simulator's own form (<c>ST,GS,+001.250kg</c>; <c>US</c> moving, <c>OL</c> overload, no figures for
/// an empty reading) and is read back by its parser.
/// </summary>
public sealed class SimulatedScaleAdapter : IScaleAdapter
{
    private const string Id = "SIMULATOR";
    private readonly Queue<string> _frames = new();

    public event Action<ScaleReading>? ReadingReceived;

    public event Action? StateChanged;

    public bool IsPhysical => false;

    public ScaleAdapterState State { get; private set; } = ScaleAdapterState.Disconnected;

    public string DeviceId => Id;

    public string? LastError => null;

    public ScaleReading? Latest { get; private set; }

    public IReadOnlyList<string> RecentFrames { get { lock (_frames) return _frames.ToArray(); } }

    public IScaleParser Parser { get; } = new SimulatorParser();

    public Task StartAsync()
    {
        State = ScaleAdapterState.Connected;
        StateChanged?.Invoke();
        return Task.CompletedTask;
    }

    public void Set(decimal? kg, bool stable, bool overload)
    {
        var frame = (overload ? "OL" : stable ? "ST" : "US") + ",GS,"
            + (kg is { } w ? w.ToString("+000.000;-000.000", CultureInfo.InvariantCulture) + "kg" : string.Empty);
        lock (_frames)
        {
            _frames.Enqueue(frame);
            while (_frames.Count > 20) _frames.Dequeue();
        }
        var reading = Parser.Parse(Id, frame, DateTimeOffset.UtcNow)!;
        Latest = reading;
        ReadingReceived?.Invoke(reading);
    }

    public ValueTask DisposeAsync()
    {
        State = ScaleAdapterState.Disconnected;
        StateChanged?.Invoke();
        return ValueTask.CompletedTask;
    }

    private sealed class SimulatorParser : IScaleParser
    {
        public string Name => "Simulator";

        public bool Documented => true;

        public ScaleReading? Parse(string deviceId, string frame, DateTimeOffset at)
        {
            var parts = frame.Split(',');
            if (parts.Length != 3) return null;
            decimal? kg = parts[2].EndsWith("kg", StringComparison.Ordinal)
                && decimal.TryParse(parts[2][..^2], NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var w)
                ? w : null;
            return new ScaleReading(deviceId, at, kg, parts[0] != "US", parts[1] == "NT", null, parts[0] == "OL", null, frame);
        }
    }
}
