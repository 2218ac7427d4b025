namespace PriveLio.Infrastructure;

/// <summary>Where the store database lives (Store:DatabasePath) and, optionally, its backups.</summary>
public sealed class StoreDatabaseOptions
{
    public string DatabasePath { get; set; } = string.Empty;
    public string? BackupDirectory { get; set; }
}
