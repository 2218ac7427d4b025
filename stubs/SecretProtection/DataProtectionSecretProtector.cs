// Stand-in for Windows DPAPI (001's DpapiSecretProtector, which throws off Windows): ASP.NET Core Data Protection,
// its keys in a folder beside the store database that only this user may open. Used only where the OS is not Windows.
using System.Security.Cryptography;
using Microsoft.AspNetCore.DataProtection;
using PriveLio.Application.Sync;

namespace PriveLio.SecretProtection;

public sealed class DataProtectionSecretProtector : ISecretProtector
{
    private readonly IDataProtector _protector;

    public DataProtectionSecretProtector(string keyFolder)
    {
        var folder = Directory.CreateDirectory(keyFolder);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(folder.FullName, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        _protector = DataProtectionProvider.Create(folder).CreateProtector("PriveLio.StoreHost.CloudDeviceToken.v1");
    }

    public string Protect(string secret) => _protector.Protect(secret);

    public string Unprotect(string protectedSecret)
    {
        try { return _protector.Unprotect(protectedSecret); }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // As DPAPI: a database moved here from another PC holds secrets this PC's keys cannot read.
            throw new CloudRefusedException(0, "cloud.repair_required",
                "The saved cloud pairing cannot be read on this PC (restored or moved database). " +
                "Pair the store again: " + ex.Message);
        }
    }
}
