namespace PriveLio.Infrastructure.Backups;

/// <summary>The backup schedule's defaults before a store chooses its own.</summary>
public sealed class BackupOptions
{
    public int Keep { get; set; } = 14;
    public TimeSpan Every { get; set; } = TimeSpan.FromHours(24);
    public string? CopyTo { get; set; }
}
