using System.Net.Http.Headers;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using PriveLio.Application.Fiscal;

namespace PriveLio.Infrastructure.Fiscal;

/// <summary>
/// Posts FBR PRAL e-invoicing requests. Whether the request provably left this PC (so retry
/// is safe) is decided here: a failure where nothing was sent is
/// <see cref="FiscalUnreachableException"/>; every other failure is
/// <see cref="FiscalTimeoutException"/>, because FBR may have recorded the invoice.
/// </summary>
public sealed class PralHttpTransport : IPralTransport
{
    public const string SandboxHost = "esp.fbr.gov.pk";

    private readonly HttpClient http;
    private readonly PralOptions options;

    public PralHttpTransport(HttpClient http, PralOptions options)
    {
        this.http = http;
        this.options = options;
    }

    public async Task<PralHttpResult> PostAsync(
        string url, string? bearerToken, string json, bool atCounter, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (bearerToken is not null)
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearerToken);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(atCounter ? options.CounterTimeout : options.BackgroundTimeout);
        try
        {
            using HttpResponseMessage response = await http.SendAsync(
                request, HttpCompletionOption.ResponseContentRead, timeout.Token);
            return new PralHttpResult((int)response.StatusCode,
                await response.Content.ReadAsStringAsync(timeout.Token));
        }
        catch (HttpRequestException ex) when (NothingSent(ex))
        {
            throw new FiscalUnreachableException(Unreachable(url, ex));
        }
        catch (HttpRequestException ex)
        {
            throw new FiscalTimeoutException("The connection to FBR broke during the request (" +
                                             ex.Message + "); FBR may have recorded the invoice.");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new FiscalTimeoutException(
                "FBR did not answer in time; it may have recorded the invoice.");
        }
    }

    /// <summary>
    /// True only when the connection provably was never established, so the request cannot
    /// have been accepted by FBR. Any other transport failure may be post-send.
    /// </summary>
    public static bool NothingSent(HttpRequestException ex) =>
        ex.HttpRequestError is HttpRequestError.ConnectionError
            or HttpRequestError.NameResolutionError
            or HttpRequestError.SecureConnectionError
            or HttpRequestError.ProxyTunnelError;

    private static string Unreachable(string url, HttpRequestException ex) =>
        url == "http://localhost:8524/api/IMSFiscal/GetInvoiceNumberByModel"
            ? "The FBR Fiscal Component on this PC is not answering, so nothing was sent."
            : $"FBR could not be reached ({ex.HttpRequestError}: {ex.Message}), so nothing was sent.";

    /// <summary>
    /// Builds the production transport's handler. When the sandbox certificate check is
    /// switched off in the options, a failed certificate check is accepted only for the
    /// FBR sandbox host.
    /// </summary>
    public static SocketsHttpHandler CreateHandler(PralOptions options)
    {
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
            // The configured ConnectTimeout bounds only the TCP connect — never a sent request.
            ConnectCallback = async (context, token) =>
            {
                var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                using var connect = CancellationTokenSource.CreateLinkedTokenSource(token);
                connect.CancelAfter(options.ConnectTimeout);
                try
                {
                    await socket.ConnectAsync(context.DnsEndPoint, connect.Token);
                    return new NetworkStream(socket, ownsSocket: true);
                }
                catch (OperationCanceledException) when (!token.IsCancellationRequested)
                {
                    socket.Dispose();
                    throw new SocketException(10060); // WSAETIMEDOUT-shaped connect timeout
                }
                catch
                {
                    socket.Dispose();
                    throw;
                }
            },
        };
        if (options.SandboxSkipCertificateCheck)
        {
            handler.SslOptions.RemoteCertificateValidationCallback = (sender, _, _, errors) =>
                errors == SslPolicyErrors.None ||
                (sender is SslStream stream &&
                 string.Equals(stream.TargetHostName, SandboxHost, StringComparison.OrdinalIgnoreCase));
        }
        return handler;
    }
}
