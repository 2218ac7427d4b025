using System.Security.Cryptography;

namespace PriveLio.Application.Payments;

/// <summary>
/// One delivery attempt's verdict: the receiver's answer, folded to a status code, a short code and a message.
/// </summary>
public sealed record GatewayNoticeDelivery(int Status, string Code, string Message)
{
    /// <summary>True for a <c>2xx</c> answer.</summary>
    public bool Ok => Status is >= 200 and < 300;
}

/// <summary>
/// Where a payment notice goes and how it is signed. Each body is posted to <see cref="Url"/> with a
/// timestamp header and a signature header; <see cref="ToString"/> shows the host only, never the secret.
/// </summary>
public sealed class GatewayRelay
{
    private readonly string secret;
    private readonly IGatewayNoticeSender sender;

    public GatewayRelay(Uri url, string secret, IGatewayNoticeSender sender)
    {
        this.secret = secret;
        this.sender = sender;
        Url = url;
    }

    public Uri Url { get; }

    /// <summary>
    /// Posts one JSON body, signed by <see cref="GatewayWebhookSignature"/>, in a single attempt.
    /// </summary>
    public Task<GatewayNoticeDelivery> SendAsync(string body, DateTime nowUtc, CancellationToken ct)
    {
        var timestamp = GatewayWebhookSignature.Timestamp(nowUtc);
        var headers = new Dictionary<string, string>
        {
            ["X-Gateway-Timestamp"] = timestamp,
            ["X-Gateway-Signature"] = GatewayWebhookSignature.Sign(secret, timestamp, body),
        };
        return sender.SendAsync(Url, body, headers, ct);
    }

    public override string ToString() => $"GatewayRelay({Url.Host}, secret hidden)";
}
