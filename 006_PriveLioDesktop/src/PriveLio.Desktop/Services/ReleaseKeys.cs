namespace PriveLio.Desktop.Services;

using System.IO;
using System.Text.Json;
using PriveLio.Contracts.Releases;

/// <summary>
/// The public keys a signed release manifest may be verified with. They ship with
/// the till, in `update-keys.json` beside the executable, written by the
/// installer. Only ES256 keys in PEM form are kept.
/// </summary>
public static class ReleaseKeys
{
    /// <summary>The keys file's name; the installer writes it here.</summary>
    public const string FileName = "update-keys.json";

    /// <summary>Loads the shipped keys, or none: an absent file means a bundle cut
    /// before updates existed, and updates then stop here rather than working
    /// against nothing.</summary>
    public static IReadOnlyList<EntitlementKey> Load(string? folder = null)
    {
        var path = Path.Combine(folder ?? AppContext.BaseDirectory, FileName);
        try
        {
            return File.Exists(path)
                ? (JsonSerializer.Deserialize<List<EntitlementKey>>(
                        File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
                    ?? [])
                    .Where(k => k.Algorithm == "ES256" && k.PublicKeyPem.StartsWith("-----BEGIN PUBLIC KEY-----", StringComparison.Ordinal))
                    .ToList()
                : [];
        }
        // An unreadable key file is no key file: an update then stops here like
        // a till shipped without one, rather than working against nothing.
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return [];
        }
    }
}
