namespace PriveLio.Contracts.V1;

/// <summary>One backup copy.</summary>
public sealed record CloudBackupCopyInfo(
    Guid Id,
    string FileName,
    string Label,
    long Bytes,
    string Sha256,
    DateTime BackupCreatedAtUtc,
    DateTime? CompletedAtUtc,
    DateTime? PasswordSetAtUtc,
    int AuthorityEpoch);

/// <summary>The caller's copies.</summary>
public sealed record CloudBackupListResponse(
    IReadOnlyList<CloudBackupCopyInfo> Copies,
    long UsedBytes,
    long QuotaBytes);
