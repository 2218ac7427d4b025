/*
 * Signs and checks gateway webhook bodies with HMAC-SHA256 over the Unix-seconds timestamp, a dot
 * and the body, written as lowercase hex. Verify recomputes the signature with Sign and accepts it
 * only when it matches byte for byte and the timestamp lies within five minutes of now, either
 * side.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PriveLio.Application.Payments;

/// <summary>HMAC-SHA256 signature of a webhook body, over "timestamp.body",
/// with a replay window on the timestamp.</summary>
public static class GatewayWebhookSignature
{
    public const string TimestampHeader = "X-Gateway-Timestamp";
    public const string SignatureHeader = "X-Gateway-Signature";

    public static readonly TimeSpan ReplayWindow = TimeSpan.FromMinutes(5);

    /// <summary>
    /// The DateTime's value is relabelled as UTC without conversion, then written as whole Unix
    /// seconds.
    /// </summary>
    public static string Timestamp(DateTime utc) =>
        new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);

    public static string Sign(string secret, string timestamp, string body) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(timestamp + "." + body)));

    public static bool Verify(string? secret, string? timestamp, string? signature, string body, DateTime nowUtc)
    {
        // NumberStyles.None rejects signs, spaces and separators, so negative timestamps fail; the
        // upper bound keeps FromUnixTimeSeconds from throwing.
        if (timestamp is null || signature is null
            || !long.TryParse(timestamp, NumberStyles.None, CultureInfo.InvariantCulture, out var seconds)
            || seconds > DateTimeOffset.MaxValue.ToUnixTimeSeconds())
            return false;
        var expected = Encoding.ASCII.GetBytes(Sign(secret!, timestamp, body));
        var given = Encoding.ASCII.GetBytes(signature);
        var sent = DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime;
        // FixedTimeEquals returns false for differing lengths, and an uppercase hex signature
        // fails because Sign writes lowercase.
        return CryptographicOperations.FixedTimeEquals(expected, given) && (nowUtc - sent).Duration() <= ReplayWindow;
    }
}
