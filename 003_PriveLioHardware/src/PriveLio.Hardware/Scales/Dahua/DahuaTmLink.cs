using System.Net.Sockets;
using System.Text;

namespace PriveLio.Hardware.Scales.Dahua;

/// <summary>One conversation with a scale: a command goes down, its reply line comes back.</summary>
public interface IDahuaTmLink : IAsyncDisposable
{
    /// <summary>Sends one command and returns the scale's reply, its framing cut off.</summary>
    Task<string> SendAsync(string command, CancellationToken ct);
}

/// <summary>How long a link waits.</summary>
public sealed class DahuaTmLinkOptions
{
    public static DahuaTmLinkOptions Default { get; } = new();

    /// <summary>How long the scale has to answer a command.</summary>
    public TimeSpan ReplyTimeout { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>How long the link waits to reach the scale.</summary>
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(5);
}

public enum DahuaTmLinkFailure
{
    /// <summary>The scale could not be reached.</summary>
    Connect,
    /// <summary>The scale did not answer in time.</summary>
    NoAnswer,
    /// <summary>The connection broke while a command was under way.</summary>
    Lost,
}

public sealed class DahuaTmLinkException(DahuaTmLinkFailure failure, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public DahuaTmLinkFailure Failure { get; } = failure;
}

/// <summary>
/// A link over a byte stream (a socket or a serial port), opened on the first command. A command is framed
/// by <see cref="DahuaTm.Frame"/>; the reply is the next line the scale ends with CR or LF. A reply that
/// does not come within <see cref="DahuaTmLinkOptions.ReplyTimeout"/> closes the connection, so that
/// a late answer is never read as the reply to the next command.
/// </summary>
public abstract class DahuaTmStreamLink(DahuaTmLinkOptions? options) : IDahuaTmLink
{
    private readonly byte[] _chunk = new byte[256];
    private readonly List<byte> _pending = [];
    private Stream? _stream;

    protected DahuaTmLinkOptions Options { get; } = options ?? DahuaTmLinkOptions.Default;

    /// <summary>Where the scale is, for messages.</summary>
    public abstract string Endpoint { get; }

    protected abstract Task<Stream> OpenAsync(CancellationToken ct);

    protected abstract void CloseConnection();

    public async Task<string> SendAsync(string command, CancellationToken ct)
    {
        var frame = DahuaTm.Frame(command);
        _stream ??= await OpenAsync(ct);
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(Options.ReplyTimeout);
        try
        {
            await _stream.WriteAsync(frame, deadline.Token).AsTask().WaitAsync(deadline.Token);
            await _stream.FlushAsync(deadline.Token).WaitAsync(deadline.Token);
            while (true)
            {
                var end = _pending.FindIndex(b => b is (byte)'\r' or (byte)'\n');
                if (end >= 0)
                {
                    var line = Encoding.ASCII.GetString(_pending.GetRange(0, end).ToArray());
                    _pending.RemoveRange(0, end + 1);
                    line = DahuaTmReply.Clean(line);
                    if (line.Length > 0) return line;
                    continue;
                }
                var read = await _stream.ReadAsync(_chunk, deadline.Token).AsTask().WaitAsync(deadline.Token);
                if (read == 0) throw new IOException("the scale closed the connection");
                _pending.AddRange(_chunk.AsSpan(0, read).ToArray());
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            Close();
            throw new DahuaTmLinkException(DahuaTmLinkFailure.NoAnswer,
                $"The scale at {Endpoint} did not answer {command} within {Options.ReplyTimeout.TotalSeconds:0.#} s.");
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or TimeoutException)
        {
            Close();
            throw new DahuaTmLinkException(DahuaTmLinkFailure.Lost,
                $"The connection to the scale at {Endpoint} broke during {command}: {ex.Message}", ex);
        }
        catch (OperationCanceledException)
        {
            Close();
            throw;
        }
    }

    private void Close()
    {
        _stream = null;
        _pending.Clear();
        CloseConnection();
    }

    public ValueTask DisposeAsync()
    {
        Close();
        GC.SuppressFinalize(this);
        return ValueTask.CompletedTask;
    }
}

/// <summary>The scale on the network, through its TCP server (the ZLG module of a TM-30F, port 4001).</summary>
public sealed class DahuaTmTcpLink(string host, int port, DahuaTmLinkOptions? options = null) : DahuaTmStreamLink(options)
{
    private TcpClient? _client;

    public override string Endpoint => $"{host}:{port}";

    protected override async Task<Stream> OpenAsync(CancellationToken ct)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(Options.ConnectTimeout);
            await client.ConnectAsync(host, port, deadline.Token);
            _client = client;
            return client.GetStream();
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ArgumentException && !ct.IsCancellationRequested)
        {
            client.Dispose();
            throw new DahuaTmLinkException(DahuaTmLinkFailure.Connect,
                ex is OperationCanceledException
                    ? $"The scale at {Endpoint} did not accept a connection within {Options.ConnectTimeout.TotalSeconds:0.#} s."
                    : $"The scale at {Endpoint} could not be reached: {ex.Message}", ex);
        }
    }

    protected override void CloseConnection()
    {
        _client?.Dispose();
        _client = null;
    }
}
