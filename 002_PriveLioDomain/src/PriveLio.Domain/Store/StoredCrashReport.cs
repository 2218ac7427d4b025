namespace PriveLio.Domain.Store;

public sealed class StoredCrashReport
{
    public Guid Id { get; set; }
    public string App { get; set; } = string.Empty;
    public string AppVersion { get; set; } = string.Empty;
    public int Count { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid? DeviceId { get; set; }
    public string ExceptionType { get; set; } = string.Empty;
    public string Fingerprint { get; set; } = string.Empty;
    public DateTime FirstSeenAtUtc { get; set; }
    public DateTime LastSeenAtUtc { get; set; }
    public string Message { get; set; } = string.Empty;
    public string Os { get; set; } = string.Empty;
    public string ProblemKey { get; set; } = string.Empty;
    public string Runtime { get; set; } = string.Empty;
    public int SentCount { get; set; }
    public string Source { get; set; } = string.Empty;
    public string StackTrace { get; set; } = string.Empty;
    public DateTime? SentAtUtc { get; set; }
    public string Where { get; set; } = string.Empty;
}
