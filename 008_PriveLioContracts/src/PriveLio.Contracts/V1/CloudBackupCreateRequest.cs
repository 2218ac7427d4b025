namespace PriveLio.Contracts.V1;

/// <summary>Create a cloud backup intent.</summary>
public sealed record CloudBackupCreateRequest(
    string FileName,
    long Bytes,
    string Sha256,
    string Label,
    DateTime BackupCreatedAtUtc,
    int AuthorityEpoch,
    DateTime? PasswordSetAtUtc,
    int KeepCount,
    int? KeepDays);
