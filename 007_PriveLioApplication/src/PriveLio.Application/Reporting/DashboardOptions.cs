namespace PriveLio.Application.Reporting;

public sealed class DashboardOptions
{
    /// <summary>Backup age beyond which it counts as overdue.</summary>
    public TimeSpan BackupOverdueAfter { get; set; } = TimeSpan.FromHours(48);
}
