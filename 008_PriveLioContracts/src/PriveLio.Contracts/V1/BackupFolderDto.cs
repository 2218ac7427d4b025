namespace PriveLio.Contracts.V1;

/// <summary>
/// One configured offsite backup destination plus its last-known state, for the
/// "Cloud Sync" station: registered / missing / syncing / healthy / error.
/// "Backup", not "sync": this is the <b>scheduled offsite backup</b> (a
/// folder-based "Synology mode"), not the live database sync, a separate lane
/// with its own pause control. The per-day snapshots are history only; they
/// are not shown here.
/// </summary>
public sealed record BackupFolderDto(string Path, string State, string Message, System.DateTime? LastCopiedAtUtc = null, string? LastError = null);
