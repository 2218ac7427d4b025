namespace PriveLio.Infrastructure.Backups;

/// <summary>
/// Cloud backup settings.
/// </summary>
public sealed class CloudBackupOptions
{
    /// <summary>Pause after the last chunk. Default 0s.</summary>
    public TimeSpan ChunkPause { get; set; } = TimeSpan.Zero;
}
