/*
 * Immutable record reporting backup state, settings and the list of backup files.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Trailing parameters default to null or false, so callers may omit them.
/// </summary>
public sealed record BackupStatusDto(
    bool Encrypted, DateTime? PasswordSetAtUtc, DateTime? LastBackupAtUtc,
    string? LastBackupFile, string? LastError,
    string Folder, string CopyTo, double EveryHours, IReadOnlyList<BackupFileDto> Files,
    BackupSettingsDto? Schedule = null,
    BackupLastDto? Last = null,
    BackupFolderDto? SecondCopy = null,
    bool Overdue = false,
    DateTime? NextDueUtc = null,
    CloudCopyStatusDto? Cloud = null);
