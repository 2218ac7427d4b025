namespace PriveLio.Domain.Store;

public sealed class SettingsLink
{
    public Guid TenantId { get; set; }
    public string? AppliedHash { get; set; }
    public DateTime ChangedAtUtc { get; set; }
    public string? ChangedBy { get; set; }
    public string? Reason { get; set; }
    public int Revision { get; set; }
    public string Section { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
}
