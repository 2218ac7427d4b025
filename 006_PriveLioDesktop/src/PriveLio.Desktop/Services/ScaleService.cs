using System.IO.Ports;
using PriveLio.Domain.Scales;
using PriveLio.Hardware.Scales;

namespace PriveLio.Desktop.Services;

/// <summary>
/// Where to find the scale and how the till guards it: a portable record with a
/// problem check.
/// </summary>
public sealed record ScaleDeviceSettings
{
    /// <summary>The device id a simulated scale is addressed by.</summary>
    public const string SimulatorId = "SIMULATOR";

    /// <summary>How the scale is framed.</summary>
    public static readonly IReadOnlyList<string> Framings = ["crlf", "cr", "stx-etx", "stx-cr"];

    public ScaleDeviceKind Kind { get; init; } = ScaleDeviceKind.None;

    /// <summary>The COM port (e.g. COM5) while <see cref="Kind"/> is Serial.</summary>
    public string? Port { get; init; }

    public int BaudRate { get; init; } = 9600;
    public Parity Parity { get; init; } = Parity.None;
    public int DataBits { get; init; } = 8;
    public StopBits StopBits { get; init; } = StopBits.One;
    public Handshake Handshake { get; init; } = Handshake.None;

    /// <summary>How one message ends.</summary>
    public string Framing { get; init; } = "crlf";

    /// <summary>The scale's capacity in kg (15 for a 15kg bench scale, 30 for 30kg).</summary>
    public decimal CapacityKg { get; init; } = 30m;

    /// <summary>The scale's division in kg, such as 0.005 or 0.001.</summary>
    public decimal ResolutionKg { get; init; } = 0.005m;

    /// <summary>How stale a reading may be before selling on it is refused, in seconds.</summary>
    public decimal MaxAgeSeconds { get; init; } = 2m;

    /// <summary>What a sold container weighs, in kg.</summary>
    public decimal ContainerTareKg { get; init; }

    public bool SoftwareStability { get; init; }

    /// <summary>How many steady readings the till itself requires, 2 to 10.</summary>
    public int StableSamples { get; init; } = 3;

    /// <summary>The stream's id, or "SIMULATOR" — the address a weighing is stored with.</summary>
    public string DeviceId =>
        Kind != ScaleDeviceKind.Simulator
            ? (Port ?? string.Empty) + "/raw"
            : SimulatorId;

    /// <summary>The scale's rules, in the form the domain guard takes.</summary>
    public ScaleGuardOptions GuardOptions() => new(
        MaxAge: TimeSpan.FromSeconds((double)MaxAgeSeconds),
        CapacityKg: CapacityKg,
        ResolutionKg: ResolutionKg,
        CounterTareKg: ContainerTareKg,
        SoftwareStability: SoftwareStability,
        StableSamples: StableSamples);

    /// <summary>The port settings needed to open the scale.</summary>
    public SerialSettings Serial() => new(Port ?? string.Empty,
        BaudRate, Parity, DataBits, StopBits, Handshake);

    /// <summary>The first complaint about these settings, or null when they are valid.</summary>
    public (string Field, string Message)? Problem()
    {
        if (Kind == ScaleDeviceKind.None) return null;

        if (Kind == ScaleDeviceKind.Serial)
        {
            if (string.IsNullOrWhiteSpace(Port))
                return ("port", "Choose the COM port the scale is on. A USB scale shows one "
                              + "only while it is plugged in with its driver installed.");
            if (!SerialSettings.BaudRates.Contains(BaudRate))
                return ("baudRate", "Choose the baud rate the scale's manual gives.");
            if (DataBits is not (7 or 8))
                return ("dataBits", "Data bits are 7 or 8.");
            if (StopBits is not (StopBits.One or StopBits.Two))
                return ("stopBits", "Stop bits are 1 or 2.");
            if (!Framings.Contains(Framing))
                return ("framing", "Choose how the scale ends each message.");

            string? serial = Serial().Problem();
            if (serial is not null) return ("port", serial);
        }

        if (CapacityKg is <= 0m or > 1000m)
            return ("capacityKg", "Enter the scale's capacity in kg, such as 15 or 30.");
        if (ResolutionKg is < 0.0001m or > 1m || ResolutionKg >= CapacityKg)
            return ("resolutionKg", "Enter the scale's division in kg, such as 0.005 (5 g) or 0.001 (1 g).");
        if (MaxAgeSeconds is < 0.5m or > 10m)
            return ("maxAgeSeconds", "Enter 0.5 to 10 seconds.");
        if (ContainerTareKg < 0m || ContainerTareKg >= CapacityKg)
            return ("containerTareKg", "Enter the container's weight in kg (0 for none), "
                                     + "below the scale's capacity.");
        if (StableSamples is < 2 or > 10)
            return ("stableSamples", "Enter 2 to 10 readings.");

        return null;
    }
}

/// <summary>
/// What the till knows about its scale, for the status the UI renders.
/// </summary>
public sealed record ScaleStatus(
    bool Configured,
    bool Running,
    bool IsSimulator,
    bool ReadsWeights,
    string? DeviceId,
    string StateText,
    string Tone,
    string? WeightText,
    string Message,
    bool CanCapture,
    bool Armed,
    string? LastError)
{
    /// <summary>True when a real scale is running but its readings are not weights.</summary>
    public bool CaptureOnly => Running && !ReadsWeights && !IsSimulator;

    /// <summary>True when the scale reads weights but is not armed.</summary>
    public bool CanRearm => ReadsWeights && !Armed;

    /// <summary>The state of a till with no scale configured.</summary>
    public static readonly ScaleStatus None = new(
        Configured: false, Running: false, IsSimulator: false,
        ReadsWeights: false, DeviceId: string.Empty,
        StateText: "No scale", Tone: "muted",
        WeightText: null, Message: null!, CanCapture: false, Armed: true, LastError: null);
}
