namespace PriveLio.Printing;

using System.Net.Sockets;

/// <summary>
/// Raw TCP printing, port 9100 by default: the protocol network ESC/POS
/// printers speak. It only carries bytes, so what they are is decided by
/// whoever calls this.
///
/// Gives up on a printer that does not answer after five seconds unless told
/// otherwise.
/// </summary>
public static class NetworkPrinter
{
    /// <summary>Everything the printer takes between connecting and disconnecting.</summary>
    public static async Task SendAsync(
        string target,
        byte[] bytes,
        CancellationToken ct,
        TimeSpan? connectTimeout = null,
        TimeSpan? writeTimeout = null)
    {
        var (host, port) = PrinterTarget.Parse(target);
        using var client = new TcpClient { NoDelay = true };

        using (var connect = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            connect.CancelAfter(connectTimeout ?? TimeSpan.FromSeconds(5));
            try
            {
                await client.ConnectAsync(host, port, connect.Token);
            }
            catch (Exception e) when ((e is OperationCanceledException or SocketException) && !ct.IsCancellationRequested)
            {
                // A timeout and a refused connection both mean the printer did
                // not answer.
                throw new IOException($"The printer at {host}:{port} did not answer. Check that it is on and on this network.", e);
            }
        }

        using var write = CancellationTokenSource.CreateLinkedTokenSource(ct);
        write.CancelAfter(writeTimeout ?? TimeSpan.FromSeconds(10));
        var stream = client.GetStream();
        await stream.WriteAsync(bytes, write.Token);
        await stream.FlushAsync(write.Token);
    }
}
