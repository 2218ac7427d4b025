/*
 * Tests the scale integration against an in-process simulated scale: item uploads, sale and refund
 * records, clearing, a loopback TCP link and a serial adapter fed by a fake byte source. The test
 * and the link share one simulator, so calling Sell or Refund on it directly changes what the next
 * record request returns. Link errors are checked by the exception's Failure kind.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using PriveLio.Hardware.Scales;
using PriveLio.Hardware.Scales.Dahua;
using Xunit;

namespace PriveLio.Tests;

public class HardwareTests
{
    /// <summary>
    /// PLU 7 is priced at 32000 and sold by weight, and the sale amounts below follow from that
    /// price.
    /// </summary>
    private static readonly DahuaTmItem Rice = new(7, "0000007", 32000, DahuaTmItem.ByWeight, ["Basmati Rice"]);

    [Fact]
    public async Task A_sale_on_the_simulator_is_read_back_as_a_record_through_the_link()
    {
        var scale = new DahuaTmSimulator();
        await using var link = new DahuaTmSimulatorLink(scale);
        Assert.True(DahuaTmReply.IsItemAck(await link.SendAsync(DahuaTm.Item(Rice), default), out var plu));
        Assert.Equal(7, plu);

        // A weight of 1250 at 32000 gives 32000 × 1250 / 1000 = 40000 before discount, and the
        // 1000 discount leaves 39000.
        scale.Sell(7, 1250, new DateTime(2026, 3, 4, 10, 15, 0), 1000, 1, 2);
        var reply = DahuaTmRecordReply.Parse(await link.SendAsync(DahuaTm.RecordRequest(1), default));
        // Only one record exists, so asking for the second one returns the end marker.
        var next = DahuaTmRecordReply.Parse(await link.SendAsync(DahuaTm.RecordRequest(2), default));

        var record = Assert.IsType<DahuaTmRecord>(reply.Record);
        Assert.Equal((7, 1250L, 40000L, 39000L, 1000L), (record.Plu, record.Weight, record.AmountBeforeDiscount, record.Amount, record.Discount));
        Assert.Equal(new DateTime(2026, 3, 4, 10, 15, 0), record.SoldAt);
        Assert.True(next.End);
    }

    [Fact]
    public async Task Clearing_the_records_leaves_the_scale_with_none()
    {
        var scale = new DahuaTmSimulator();
        await using var link = new DahuaTmSimulatorLink(scale);
        await link.SendAsync(DahuaTm.Item(Rice), default);
        scale.Refund(7, 500, new DateTime(2026, 3, 4, 11, 0, 0));
        // A refund comes back as a record flagged Negative.
        Assert.True(DahuaTmRecordReply.Parse(await link.SendAsync(DahuaTm.RecordRequest(1), default)).Record!.Negative);

        await link.SendAsync(DahuaTm.ClearRecords, default);

        Assert.True(DahuaTmRecordReply.Parse(await link.SendAsync(DahuaTm.RecordRequest(1), default)).End);
    }

    [Fact]
    public async Task The_tcp_link_reads_the_reply_line_and_reports_a_silent_scale()
    {
        var scale = new DahuaTmSimulator();
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // A minimal server stands in for the scale. Each command line goes to the simulator, and
        // only non-null answers are written back, prefixed with an ASCII ACK byte and ended with
        // CRLF.
        var serving = Task.Run(async () =>
        {
            using var client = await listener.AcceptTcpClientAsync();
            using var reader = new StreamReader(client.GetStream(), Encoding.ASCII);
            var stream = client.GetStream();
            while (await reader.ReadLineAsync() is { } command)
                if (scale.Answer(command) is { } reply)
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("\x06" + reply + "\r\n"));
        });
        var options = new DahuaTmLinkOptions { ReplyTimeout = TimeSpan.FromMilliseconds(500) };
        await using var link = new DahuaTmTcpLink("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port, options);

        // The link drops the ACK byte and the line ending and returns only the reply body.
        Assert.Equal("0u0007aaaa", await link.SendAsync(DahuaTm.Item(Rice), default));
        // The simulator gives no answer to a clock command, so the 500 ms reply timeout ends as
        // NoAnswer.
        var silent = await Assert.ThrowsAsync<DahuaTmLinkException>(() => link.SendAsync(DahuaTm.Clock(DateTime.Now), default));

        Assert.Equal(DahuaTmLinkFailure.NoAnswer, silent.Failure);
    }

    [Fact]
    public async Task A_scale_that_is_not_there_fails_to_connect()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Port 0 takes a free port from the OS. Stopping the listener leaves nothing listening
        // there, so the connection is refused.
        listener.Stop();
        await using var link = new DahuaTmTcpLink("127.0.0.1", port);

        var failed = await Assert.ThrowsAsync<DahuaTmLinkException>(() => link.SendAsync(DahuaTm.RecordRequest(1), default));

        Assert.Equal(DahuaTmLinkFailure.Connect, failed.Failure);
    }

    [Fact]
    public async Task A_till_scale_on_a_serial_line_records_its_frames_and_counts_the_broken_ones()
    {
        var line = new Line(Encoding.ASCII.GetBytes("ST,GS,+001.250kg\r\nUS,GS,+001.1\u000140kg\r\nST,GS,+001.245kg\r\n"));
        await using var scale = new SerialScaleAdapter("COM3/raw", line, ScaleFraming.Named("crlf"), new RawCaptureParser());

        await scale.StartAsync();
        await line.Drained.Task.WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(ScaleAdapterState.Connected, scale.State);
        // The middle frame is left out of RecentFrames and counted once in Malformed.
        Assert.Equal(["ST,GS,+001.250kg", "ST,GS,+001.245kg"], scale.RecentFrames);
        Assert.Equal(1, scale.Malformed);
        Assert.Null(scale.Latest);    // recorded, not read as weights
    }

    /// <summary>
    /// On the first read this fake serial source hands over every byte at once. Later reads signal
    /// Drained and then block until the caller cancels or Close is called.
    /// </summary>
    private sealed class Line(byte[] bytes) : IScaleByteSource
    {
        private readonly CancellationTokenSource _closed = new();
        private bool _sent;
        public TaskCompletionSource Drained { get; } = new();

        public void Open() { }

        public async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct)
        {
            if (!_sent)
            {
                _sent = true;
                bytes.CopyTo(buffer);
                return bytes.Length;
            }
            Drained.TrySetResult();
            // Linking the caller's token with _closed lets either cancellation or Close end the
            // wait, and the wait ends by throwing a cancellation exception.
            await Task.Delay(Timeout.Infinite, CancellationTokenSource.CreateLinkedTokenSource(ct, _closed.Token).Token);
            return 0;
        }

        public void Close() => _closed.Cancel();
    }
}
