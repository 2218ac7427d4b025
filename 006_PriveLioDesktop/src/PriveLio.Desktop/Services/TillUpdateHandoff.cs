namespace PriveLio.Desktop.Services;

using System.IO;
using System.Text.Json;
using PriveLio.Contracts.Releases;

/// <summary>
/// How a till update crosses into this session. The signed, hash-matched
/// installer is staged under ProgramData and a scheduled task launches it on the
/// next logon, while no app has its files open. This file only names the staging
/// folders and records the status.
/// </summary>
public static class TillUpdatePaths
{
    /// <summary>The scheduled task that runs an installed till update at logon.</summary>
    public const string TaskName = "\\PriveLio\\PriveLio till update";

    /// <summary>The installer's file name in the incoming folder.</summary>
    public const string Installer = "installer.exe";

    /// <summary>The signed manifest that was verified before install.</summary>
    public const string Manifest = "manifest.json";

    /// <summary>The staging folder. A non-empty environment override lets tests
    /// and CI use a temp folder; the default lies under ProgramData.</summary>
    public static string Root =>
        Environment.GetEnvironmentVariable("PRIVELIO_TILL_UPDATE_DIR") is { Length: > 0 } dir
            ? dir
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PriveLio", "till-update");

    /// <summary>The folder the till downloads and verifies into.</summary>
    public static string Incoming(string root) => Path.Combine(root, "incoming");

    /// <summary>The folder the task installs from: filled only after a complete
    /// download whose every byte matched the signed manifest.</summary>
    public static string Verified(string root) => Path.Combine(root, "verified");

    /// <summary>The status file the updating till and the logon task both write.</summary>
    public static string Status(string root) => Path.Combine(root, "status.json");
}

/// <summary>What the logon task last did, shown by the next launch - including
/// a *failed* logon repair, because a silent one is the hard-to-explain kind of
/// broken till.</summary>
public sealed record TillUpdateStatus(string State, string? From, string? To, string? Message, DateTime AtUtc)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    /// <summary>Reads the last status, or none if there is not one.</summary>
    public static TillUpdateStatus? Read(string root)
    {
        try
        {
            var file = TillUpdatePaths.Status(root);
            return File.Exists(file)
                ? JsonSerializer.Deserialize<TillUpdateStatus>(File.ReadAllText(file), Json) : null;
        }
        // A missing or unreadable history file only costs the last-update note.
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Writes the status for this root (replacing any prior).</summary>
    public void Write(string root)
    {
        Directory.CreateDirectory(root);
        var file = TillUpdatePaths.Status(root);
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(this, Json));
        File.Move(file + ".tmp", file, overwrite: true);
    }
}

/// <summary>The staged manifest proof: exactly what the manifest endpoint served,
/// so the task can re-verify and record the store version it installed.</summary>
public sealed record StagedManifest(SignedGrant Signed, string StoreVersion);
