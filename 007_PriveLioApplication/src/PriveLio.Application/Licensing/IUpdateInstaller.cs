namespace PriveLio.Application.Licensing;

/// <summary>
/// The OS seam for a self-update.
/// </summary>
public interface IUpdateInstaller
{
    /// <summary>Why this process cannot install anything.</summary>
    string? CannotInstallReason { get; }

    /// <summary>A backup of the database taken before the update.</summary>
    Task<string?> BackupAsync(string label, CancellationToken ct);

    /// <summary>Start the installer.</summary>
    void Launch(string installerPath, string arguments);
}

/// <summary>Where the pending and rollback records live in the update folder.</summary>
public static class UpdateFiles
{
    public const string Pending = "pending.json";
    public const string Rollback = "rollback.json";
}
