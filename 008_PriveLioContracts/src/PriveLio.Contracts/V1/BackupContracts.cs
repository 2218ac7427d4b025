using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

// ----- Backup schedule ------------------------------------------------------

// The operations-page block: the backup settings and version (the edit token).
// `Times` are the scheduled run times ("02:00", "14:30").
public sealed record BackupSettingsDto(
    string? DailyAt,                       // "02:00"; null = not on a schedule
    bool OnShiftClose,                     // back up when a shift / the day closes
    int KeepCount,                         // Keep the last N
    int? KeepDays,                         //   … or this many days
    string? CopyTo,                        // optional second folder
    int WarnAfterDays,                     // 0 = never warn
    int Version,                           // concurrency token for a save
    double EveryHours = 24,
    IReadOnlyList<string>? Times = null,   // the daily run times (null ⇒ the legacy single DailyAt)
    bool CloudCopy = false,
    int CloudKeepCount = 7,
    int? CloudKeepDays = null)
{
    public const int MaxTimes = 4;
    public const int MaxCloudKeepCount = 30;
    public const int MaxCloudKeepDays = 365;

    // One list of run times whichever shape is stored — the run-time lookup and
    // the setup page read this, not `Times` and `DailyAt` separately.
    [JsonIgnore]
    public IReadOnlyList<string> AllTimes => Times is { Count: > 0 } t ? t : (DailyAt is null ? [] : [DailyAt]);

    [JsonIgnore]
    public string Summary =>
        (AllTimes.Count > 0 ? "Every day at " + Words(AllTimes) : $"Every {EveryHours:0} hours")
        + (OnShiftClose ? ", and after each shift closes" : string.Empty);

    // "14:00", "14:20 and 14:40", "14:00, 16:00 and 18:00" — readability, not
    // arithmetic.
    public static string Words(IReadOnlyList<string> times) => times.Count switch
    {
        0 => string.Empty,
        1 => times[0],
        _ => string.Join(", ", times.Take(times.Count - 1)) + " and " + times[^1],
    };

    // Times are compared by content; a missing list equals an empty one.
    public bool Equals(BackupSettingsDto? other) =>
        other is not null
        && DailyAt == other.DailyAt
        && OnShiftClose == other.OnShiftClose
        && KeepCount == other.KeepCount
        && KeepDays == other.KeepDays
        && CopyTo == other.CopyTo
        && WarnAfterDays == other.WarnAfterDays
        && Version == other.Version
        && EveryHours.Equals(other.EveryHours)
        && (Times ?? Array.Empty<string>()).SequenceEqual(other.Times ?? Array.Empty<string>())
        && CloudCopy == other.CloudCopy
        && CloudKeepCount == other.CloudKeepCount
        && CloudKeepDays == other.CloudKeepDays;

    public override int GetHashCode() =>
        HashCode.Combine(DailyAt, OnShiftClose, KeepCount, KeepDays, CopyTo, WarnAfterDays, Version, Times?.Count ?? 0);

    public static BackupSettingsDto Default { get; } = new(null, false, 14, null, null, WarnAfterDays: 2, Version: 0);
}

// Save writes only these settings — never the last run. `ExpectedVersion` is
// the edit token.
public sealed record SaveBackupSettingsRequest(
    string? DailyAt,
    bool OnShiftClose,
    int KeepCount,
    int? KeepDays,
    string? CopyTo,
    int WarnAfterDays,
    int ExpectedVersion,
    IReadOnlyList<string>? Times = null,     // the daily run times (null ⇒ the legacy single DailyAt)
    bool? CloudCopy = null,
    int? CloudKeepCount = null,
    int? CloudKeepDays = null,
    bool? CloudCopyPasswordKept = null)
{
    // Times are compared by content; a missing list differs from an empty one.
    public bool Equals(SaveBackupSettingsRequest? other) =>
        other is not null
        && DailyAt == other.DailyAt
        && OnShiftClose == other.OnShiftClose
        && KeepCount == other.KeepCount
        && KeepDays == other.KeepDays
        && CopyTo == other.CopyTo
        && WarnAfterDays == other.WarnAfterDays
        && ExpectedVersion == other.ExpectedVersion
        && ((Times is null && other.Times is null)
            || (Times is not null && other.Times is not null && Times.SequenceEqual(other.Times)))
        && CloudCopy == other.CloudCopy
        && CloudKeepCount == other.CloudKeepCount
        && CloudKeepDays == other.CloudKeepDays
        && CloudCopyPasswordKept == other.CloudCopyPasswordKept;

    public override int GetHashCode() =>
        HashCode.Combine(DailyAt, OnShiftClose, KeepCount, KeepDays, CopyTo, WarnAfterDays, ExpectedVersion, Times?.Count ?? -1);
}

// Written by the run, read by the operations page. `VerifyNote` is the detail
// a manager reads.
public sealed record BackupLastDto(
    DateTime AtUtc,
    string File,
    long? Bytes,
    bool? Verified,
    string? VerifyNote);
