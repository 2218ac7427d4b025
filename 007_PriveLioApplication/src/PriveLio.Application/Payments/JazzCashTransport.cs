using System.Text;

namespace PriveLio.Application.Payments;

/// <summary>
/// One POST to a JazzCash endpoint: the status and body JazzCash answered with.
/// </summary>
public sealed record JazzCashReply(int Status, string Body);

/// <summary>
/// Posts requests to JazzCash and reads back what it answered.
/// </summary>
public class JazzCashTransport
{
    private readonly HttpClient http;

    public JazzCashTransport(HttpClient http)
    {
        this.http = http;
    }

    /// <summary>
    /// The transport the app runs with: redirects left off, a 10-second connect timeout, pooled connections
    /// renewed every five minutes, and no client timeout, since the caller bounds every call on its own.
    /// </summary>
    public static JazzCashTransport CreateDefault()
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        var client = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        return new JazzCashTransport(client);
    }

    /// <summary>
    /// POSTs <paramref name="json"/>, holding until JazzCash answers or <paramref name="timeout"/> runs out.
    /// A body longer than <see cref="BodyMax"/> is cut to that length.
    /// </summary>
    public virtual async Task<JazzCashReply> PostAsync(Uri url, string json, TimeSpan timeout, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(timeout);

        using var content = new StringContent(json, Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(url, content, limit.Token);
        var body = await response.Content.ReadAsStringAsync(limit.Token);
        return new JazzCashReply((int)response.StatusCode, body.Length > BodyMax ? body[..BodyMax] : body);
    }

    public override string ToString()
    {
        return "JazzCashTransport";
    }

    public const int BodyMax = 64_000; // longest reply body kept; the rest is cut
}
