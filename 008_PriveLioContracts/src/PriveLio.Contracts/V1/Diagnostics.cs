namespace PriveLio.Contracts.V1;

/// <summary>
/// Support bundle: diagnostics captured at an instant. Secret-free by
/// construction — no bank numbers, no passphrases, no device bearers, no
/// client-authority keys. Backup behaviour is reported as a BOOLEAN
/// (<see cref="BackupsEncrypted"/>): the backup passphrase is never read or
/// returned. Counts are row counts of sale-domain tables only — never payload.
/// </summary>
public sealed record DiagnosticsDto(
    DateTime CollectedAtUtc,
    string AppVersion,
    string Os,
    string Runtime,
    string SchemaVersion,
    int PendingMigrations,
    string QuickCheck,
    long DatabaseBytes,
    long WalBytes,
    int AuthorityEpoch,
    /// <summary>Live-in-memory cloud status under the current contract — never a legacy pref read.</summary>
    string CloudState,
    DateTime? LastSyncAtUtc,
    string? LastSyncError,
    DateTime? LastBackupAtUtc,
    /// <summary>Whether backup behaviour resolves to authenticated ENCRYPTION (MPB2). Boolean only — the passphrase is never returned.</summary>
    bool BackupsEncrypted,
    int BackupFiles,
    string? LastBackupError,
    /// <summary>Signed licence installed — presence only, never the token or projects.</summary>
    bool LicenceHeld,
    DateTime? LicenceCheckedAtUtc,
    DateOnly? BooksClosedThrough,
    DateTime? RestoredAtUtc,
    IReadOnlyDictionary<string, long> Counts,
    /// <summary>
    /// Persisted but not-yet-consumed crash reports (H1). Empty or null on
    /// every pre-H1 host's bundle and on a clean run; populated only after
    /// an unclean exit, so a healthy bundle renders exactly as before.
    /// </summary>
    IReadOnlyList<CrashReportDto>? CrashReports = null,
    /// <summary>R4 — per-scale billing queue watermarks (device_seq gaps),
    /// read-only and secret-free. Empty or null when the host cannot compute
    /// them (never blocks the rest of the bundle).</summary>
    IReadOnlyList<BillingScaleHealthDto>? BillingScales = null);

/// <summary>
/// Upload one BACKUP FILE (never the database, never the passphrase). The host
/// stores it beside its own backups and previews it through the exact restore
/// path; the upload id is single-use and expires. A file the host did not
/// create decrypts under its own key or not at all — a substituted file cannot
/// pass the pre-flight.
/// </summary>
public sealed record RestoreUploadDto(string UploadId, string FileName, long Bytes);

public sealed record RestorePreviewRequest(string? BackupName, string? UploadId, string? BackupPassword);
