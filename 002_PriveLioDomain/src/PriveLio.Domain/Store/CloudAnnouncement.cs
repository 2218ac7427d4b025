namespace PriveLio.Domain.Store;

public sealed class CloudAnnouncement
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string? Body { get; set; }
    public DateTime? EndsAtUtc { get; set; }
    public string Severity { get; set; } = string.Empty;
    public DateTime StartsAtUtc { get; set; }
    public DateTime FetchedAtUtc { get; set; }
    public string Title { get; set; } = string.Empty;
}
