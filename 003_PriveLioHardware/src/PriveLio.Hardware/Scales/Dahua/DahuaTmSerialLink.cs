using System.IO.Ports;

namespace PriveLio.Hardware.Scales.Dahua;

/// <summary>
/// The scale spoken to over one of its own RS232 ports :
/// 9600 baud, 8 data bits, no parity, one stop bit, no flow control.
/// </summary>
public sealed class DahuaTmSerialLink : DahuaTmStreamLink
{
    private readonly string _portName;
    private readonly int _baudRate;
    private SerialPort? _port;

    /// <summary>
    /// A link to the scale's port, by its OS name (eg. <c>COM3</c> or
    /// <c>/dev/ttyUSB0</c>) and its speed in baud (9600 unless the scale's
    /// menu says otherwise).
    /// </summary>
    public DahuaTmSerialLink(string portName, int baudRate = DahuaTm.DefaultBaudRate, DahuaTmLinkOptions? options = null)
        : base(options)
    {
        _portName = portName;
        _baudRate = baudRate;
    }

    public override string Endpoint => $"{_portName} {_baudRate},n,8,1";

    protected override Task<Stream> OpenAsync(CancellationToken ct)
    {
        try
        {
            var port = new SerialPort(_portName, _baudRate, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                // The link reads with a deadline of its own: the reads
                // must not block where that deadline cannot reach them.
                ReadTimeout = SerialPort.InfiniteTimeout,
                WriteTimeout = (int)Options.ReplyTimeout.TotalMilliseconds,
            };
            port.Open();
            _port = port;
            return Task.FromResult<Stream>(port.BaseStream);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            throw new DahuaTmLinkException(DahuaTmLinkFailure.Connect,
                $"{_portName} could not be opened: {ex.Message}", ex);
        }
    }

    protected override void CloseConnection()
    {
        try { _port?.Close(); }
        catch (IOException) { }
        _port?.Dispose();
        _port = null;
    }
}
