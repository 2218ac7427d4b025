using System.Security.Cryptography;
using System.Text;

namespace PriveLio.Application.Payments;

/// <summary>
/// JazzCash's <c>pp_SecureHash</c> — HMAC-SHA256 of the sorted <c>pp*</c> fields,
/// hex, lowercase. Kept apart from the service that builds the request so the
/// ordering (the one part that is not self-evident) sits in testable code rather
/// than inside the outbound client.
///
/// Checked against the worked example in JazzCash's own signature document:
/// <c>c7689cda7474eb1adcd343fd0c0b676bad0ba66361cc46db589bdb0da4c1c867</c>.
/// </summary>
public static class JazzCashSecureHash
{
    public const string Field = "pp_SecureHash";

    public const string DocumentedExampleHash =
        "c7689cda7474eb1adcd343fd0c0b676bad0ba66361cc46db589bdb0da4c1c867";

    public static string Text(string integritySalt, IEnumerable<KeyValuePair<string, string>> fields,
        bool includeEmpty = false)
    {
        var sorted = fields
            .Where(f => f.Key.StartsWith("pp", StringComparison.OrdinalIgnoreCase) &&
                        !string.Equals(f.Key, Field, StringComparison.OrdinalIgnoreCase) &&
                        (includeEmpty || !string.IsNullOrEmpty(f.Value)))
            .OrderBy(f => f.Key, StringComparer.Ordinal)
            .Select(f => f.Value ?? string.Empty);

        return integritySalt + "&" + string.Join('&', sorted);
    }

    public static string Compute(string integritySalt, IEnumerable<KeyValuePair<string, string>> fields,
        bool includeEmpty = false)
    {
        var bytes = HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(integritySalt),
            Encoding.UTF8.GetBytes(Text(integritySalt, fields, includeEmpty)));

        return Convert.ToHexStringLower(bytes);
    }

    public static bool Verify(string integritySalt, IReadOnlyList<KeyValuePair<string, string>> fields, string given)
    {
        if (string.IsNullOrWhiteSpace(given))
        {
            return false;
        }

        var givenBytes = Encoding.ASCII.GetBytes(given.Trim().ToLowerInvariant());
        var secure = CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Compute(integritySalt, fields)), givenBytes);
        // A hash is accepted whether it was computed without or with the empty fields.
        var full = CryptographicOperations.FixedTimeEquals(
            Encoding.ASCII.GetBytes(Compute(integritySalt, fields, includeEmpty: true)), givenBytes);
        return secure | full;
    }
}
