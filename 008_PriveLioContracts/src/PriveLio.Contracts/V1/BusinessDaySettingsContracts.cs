namespace PriveLio.Contracts.V1;

using System.Text.Json.Serialization;

// === Settings — business day cutoff (ADL: Reports — Business Day & Shift) ===
// One integer addressed as a time of day. The cutoff shifts WHEN the business
// day changes, never what a stored day means. [ADL: DL-65] [ADL: DL-66]

/// <summary>
/// The business-day cutoff as a local time of day (HH:mm), applied uniformly to
/// the business day and the shift's stored day. "00:00" is the midnight day;
/// MaxMinutes is the whole-period maximum — a later boundary would stretch the
/// day past the historical reports' partition, which stays fixed.
/// Version is the optimistic-concurrency token (ADL §1.9).
/// </summary>
public sealed record BusinessDaySettingsDto(string Cutoff, int Version)
{
    public const string Midnight = "00:00";

    /// <summary>Minutes from midnight. 12:00 is the most a day may be shifted:
    /// MaxMinutes is half a day, so a later boundary would make a day's
    /// timestamps reach past the historical reports' fixed partition.</summary>
    public const int MaxMinutes = 12 * 60;

    public static BusinessDaySettingsDto Default { get; } = new(Midnight, 0);

    /// <summary>"HH:mm" to minutes from midnight; null when malformed.</summary>
    public static int? MinutesOf(string? time) =>
        time is not null
        && TimeOnly.TryParseExact(
            time.Trim(),
            ["HH:mm", "H:mm"],
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None,
            out var tod)
            ? (tod.Hour * 60) + tod.Minute
            : null;

    /// <summary>Minutes from midnight to canonical "HH:mm".</summary>
    public static string TimeOf(int minutes) =>
        $"{minutes / 60:00}:{minutes % 60:00}";

    /// <summary>The business day a local moment belongs to: the date once an
    /// admin-set, non-negative offset has elapsed since midnight; the calendar
    /// date until then. The single calendar primitive — every date the system
    /// stores passes through it. [ADL: DL-65]</summary>
    public static DateOnly DateOf(DateTime localTime, int cutoffMinutes) =>
        DateOnly.FromDateTime(localTime.AddMinutes(-Math.Clamp(
            cutoffMinutes, 0, MaxMinutes)));

    [JsonIgnore]
    public int CutoffMinutes => MinutesOf(Cutoff) is >= 0 and <= MaxMinutes
        ? MinutesOf(Cutoff)!.Value
        : 0;
}

/// <summary>
/// PUT /api/settings/business-day — server-validated.
/// ExpectedVersion is the optimistic-concurrency token (ADL §1.9).
/// </summary>
public sealed record SaveBusinessDaySettingsRequest(string Cutoff, int ExpectedVersion);
