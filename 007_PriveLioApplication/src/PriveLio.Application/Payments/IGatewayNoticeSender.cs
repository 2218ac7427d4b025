namespace PriveLio.Application.Payments;

/// <summary>
/// One HTTP POST to one resolved address.
/// </summary>
public interface IGatewayNoticeSender
{
    Task<GatewayNoticeDelivery> SendAsync(
        Uri url,
        string body,
        IReadOnlyDictionary<string, string> headers,
        CancellationToken ct);
}
