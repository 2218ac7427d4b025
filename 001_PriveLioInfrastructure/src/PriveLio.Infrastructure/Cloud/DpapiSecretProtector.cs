using System.Security.Cryptography;
using System.Text;
using PriveLio.Application.Sync;

namespace PriveLio.Infrastructure.Cloud;

/// <summary>
/// DPAPI (LocalMachine) protection of the paired device token, so the secret is kept in
/// OS-protected storage bound to this PC.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    // Fixed app entropy: binds the blob to this specific purpose, so a plain DPAPI call on
    // this machine cannot unprotect the token without it.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("PriveLio.StoreHost.CloudDeviceToken.v1");

    public string Protect(string secret)
    {
        if (!OperatingSystem.IsWindows()) throw NotWindows();
        return Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(secret), Entropy, DataProtectionScope.LocalMachine));
    }

    public string Unprotect(string protectedSecret)
    {
        if (!OperatingSystem.IsWindows()) throw NotWindows();
        try
        {
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(
                Convert.FromBase64String(protectedSecret), Entropy, DataProtectionScope.LocalMachine));
        }
        catch (CryptographicException ex)
        {
            // e.g. the database was restored from another machine's media — not routable.
            throw new CloudRefusedException(0, "cloud.repair_required",
                "The saved cloud pairing cannot be read on this PC (restored or moved database). " +
                "Pair the store again: " + ex.Message);
        }
    }

    private static PlatformNotSupportedException NotWindows() =>
        new("The StoreHost runs on Windows only (docs/os-support-matrix.md).");
}
