namespace PriveLio.Contracts.V1;

/// <summary>
/// The Cloud Sync panel state: pause + schedule + the two temporary overrides
/// (pause-until / resume-until), plus a derived <c>PausedNow</c> the UI keys
/// off WITHOUT re-implementing the timer matrix.
/// </summary>
public sealed record SyncSettingsDto(
    bool Paused,
    DateTime? PausedAtUtc,
    string? PausedBy,
    int Version,
    SyncScheduleDto? Schedule = null,
    bool PausedNow = false,
    DateTime? PausedUntilUtc = null,
    DateTime? ResumedUntilUtc = null)
{
    public static SyncSettingsDto Default { get; } = new(false, null, null, 0);
}

/// <summary>
/// A daily quiet window, the "knock off at 9 and resume next morning" rule,
/// local branch time. Off by default (setting lets the sale flow run 24/7).
/// </summary>
public sealed record SyncScheduleDto(bool On, string From, string To)
{
    public static SyncScheduleDto Default { get; } = new(false, "09:00", "21:00");
}

/// <summary>
/// POST /v1/sync/settings body. Optimistic concurrency identical to
/// <c>SavePrinterRequest</c> (expectedVersion/conflict).
/// </summary>
public sealed record SaveSyncSettingsRequest(
    bool Paused,
    int ExpectedVersion,
    [property: System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    SyncScheduleDto? Schedule = null);
