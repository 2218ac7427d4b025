using System.Security.Cryptography;
using System.Text;

namespace PriveLio.Contracts.V1;

public sealed record EnrollTerminalRequest(string DeviceName, string Nonce, string Proof);

public sealed record EnrollTerminalResponse(Guid DeviceId, string DeviceToken, string ServerProof, string BusinessName, string BranchCode);

public static class TerminalPairingProof
{
    /// <summary>Request header carrying the POS's device id.</summary>
    public const string DeviceHeader = "X-PriveLio-Device";

    public static string Normalize(string code) => new((code ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    /// <summary>Uppercase SHA-256 of the certificate DER: the binding both proofs are computed over.</summary>
    public static string Fingerprint(byte[] certificateDer) => Convert.ToHexString(SHA256.HashData(certificateDer));
    public static string Client(string code, string fingerprint, string nonce) => Mac(code, "client|" + fingerprint.ToUpperInvariant() + "|" + nonce);
    public static string Server(string code, string fingerprint, string nonce, Guid deviceId) => Mac(code, $"server|{fingerprint.ToUpperInvariant()}|{nonce}|{deviceId:D}");
    /// <summary>Whether <paramref name="given"/> is <paramref name="expected"/>, compared without leaking where the bytes differ.</summary>
    public static bool Matches(string expected, string? given) => given is not null && CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(given.ToUpperInvariant()));

    private static string Mac(string code, string message) => Convert.ToHexString(HMACSHA256.HashData(Encoding.UTF8.GetBytes(Normalize(code)), Encoding.UTF8.GetBytes(message)));
}
