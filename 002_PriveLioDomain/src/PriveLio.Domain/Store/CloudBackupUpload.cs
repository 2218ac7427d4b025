namespace PriveLio.Domain.Store;

public sealed class CloudBackupUpload
{
    public Guid Id { get; set; }
    public DateTime BackupCreatedAtUtc { get; set; }
    public long Bytes { get; set; }
    public Guid? CloudId { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string? Error { get; set; }
    public string? FileName { get; set; }
    public string Label { get; set; } = string.Empty;
    public DateTime? NextAttemptAtUtc { get; set; }
    public string Sha256 { get; set; } = string.Empty;
    public string State { get; set; } = "pending";
    public DateTime UpdatedAtUtc { get; set; }
    public int Attempts { get; set; }
    public long UploadedBytes { get; set; }
}
