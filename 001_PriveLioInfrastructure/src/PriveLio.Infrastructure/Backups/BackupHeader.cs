using System.Text.Json.Serialization;

namespace PriveLio.Infrastructure.Backups;

/// <summary>
/// Header of a backup file.  Format 2 carries branch identity (tenant/branch/code/name), the
/// persisted authority epoch, the migration marker, and the KDF parameters.
/// </summary>
public sealed record BackupHeader(
    int      Format,
    DateTime CreatedAtUtc,
    string   Label,
    // --- Format 2 ---
    Guid   TenantId,
    Guid   BranchId,
    string BranchCode,
    string BusinessName,
    int    AuthorityEpoch,
    string LastMigration,
    long   PlainLength,
    string PlainSha256,
    string Kdf,
    int    Iterations,
    string Salt,
    string NoncePrefix,
    int    ChunkSize);

public sealed class BackupPasswordException : Exception
{
    public BackupPasswordException(string message) : base(message) { }
}
