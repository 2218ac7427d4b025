namespace PriveLio.Application.Fiscal;

/// <summary>
/// One HTTPS round trip. Returns null when nothing answered.
/// </summary>
public interface IPralTransport
{
    Task<PralHttpResult?> PostAsync(
        string url, string? bearerToken, string json, bool atCounter, CancellationToken ct);
}
