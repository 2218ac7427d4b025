/*
 * Fallback backup settings: a 24-hour gap between backups, 14 backups kept, and no copy folder.
 */
namespace PriveLio.Application.Settings;

public sealed class BackupDefaults
{
    public TimeSpan Every { get; init; } = TimeSpan.FromHours(24);
    public int Keep { get; init; } = 14;
    public string? CopyTo { get; init; } = null;
}
