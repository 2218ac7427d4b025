namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One restore point the restore screen lists.
/// </summary>
/// <param name="Label">The word the screen lists, e.g. "From configured offline copies" or "USB drive E:".</param>
/// <param name="Detail">What that point is: its folder, or the named file's folder and name.</param>
/// <param name="BackupName">Which backup from there, or <c>null</c> for the newest.</param>
/// <param name="FilePath">The backup file itself.</param>
/// <param name="Encrypted">Whether the backup is encrypted (ADR-054).</param>
public sealed record RestoreChoice(
    string Label,
    string Detail,
    string? BackupName = null,
    string? FilePath = null,
    bool Encrypted = false);
