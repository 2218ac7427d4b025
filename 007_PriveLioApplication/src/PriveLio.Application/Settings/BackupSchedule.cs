/*
 * Turns stored backup settings into the values shown and acted on, and ignores stored numbers
 * outside their allowed ranges in favour of BackupDefaults or fixed fallbacks. Backup times are
 * minutes after midnight in Karachi time, read by Times from a comma list or, failing that, from a
 * single stored minute. Of, NextDueUtc and IsDue all start from Times. TimesProblem checks a
 * proposed list of minutes and returns a message, and TimesText formats such a list. IsOverdue is
 * separate: it looks only at the last backup and the warning threshold.
 */
using System.Globalization;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Settings;

public static class BackupSchedule
{
    public const int MaxKeepCount = 365;
    public const int MaxKeepDays = 3650;
    public const int MaxWarnAfterDays = 30;
    public const int MinGapMinutes = 30;
    public const int DefaultCloudKeepCount = 7;

    /// <summary>
    /// A stored cloud keep count is used only within 1..30; anything else gives 7.
    /// </summary>
    public static int CloudKeep(StoreSettings s) =>
        s.BackupCloudKeepCount is { } keep and >= 1 and <= 30
            ? s.BackupCloudKeepCount
            : DefaultCloudKeepCount;

    public static BackupSettingsDto Of(StoreSettings s, BackupDefaults d)
    {
        var times = Times(s);
        var daily = times.Count > 0 ? TimeOfDay.Text(times[0]) : null;
        var onShiftClose = s.BackupOnShiftClose;
        // A valid stored count wins; otherwise the default is forced into 1..365, so a default of
        // 0 becomes 1 and 500 becomes 365.
        var keep = s.BackupKeepCount is { } k and >= 1 and <= MaxKeepCount
            ? k
            : Math.Clamp(d.Keep, 1, MaxKeepCount);
        int? keepDays = s.BackupKeepDays is { } days and >= 1 and <= MaxKeepDays ? days : null;
        // A null stored value falls back to the trimmed default, and a blank default becomes null;
        // a stored empty string means no copy and overrides the default.
        var copyTo = s.BackupCopyTo is null
            ? string.IsNullOrWhiteSpace(d.CopyTo) ? null : d.CopyTo.Trim()
            : s.BackupCopyTo.Length == 0 ? null : s.BackupCopyTo;
        // A warning threshold outside 1..30 days falls back to 2.
        var warnAfterDays = s.BackupWarnAfterDays is { } warn and >= 1 and <= MaxWarnAfterDays
            ? s.BackupWarnAfterDays
            : 2;
        var settingsVersion = s.BackupSettingsVersion;
        var everyHours = d.Every.TotalHours;
        var dailyTimes = times.Select(TimeOfDay.Text).ToList();
        var cloudCopy = s.BackupCloudCopy;
        var cloudKeep = CloudKeep(s);
        // Cloud keep days are capped by MaxKeepCount (365), not MaxKeepDays.
        int? cloudKeepDays = s.BackupCloudKeepDays is { } cloudDays and >= 1 and <= MaxKeepCount
            ? cloudDays
            : null;
        return new BackupSettingsDto(daily, onShiftClose, keep, keepDays, copyTo, warnAfterDays,
            settingsVersion, everyHours, dailyTimes, cloudCopy, cloudKeep, cloudKeepDays);
    }

    /// <summary>
    /// Only plain digits count, because NumberStyles.None rejects signs and spaces inside an entry;
    /// values must lie in 0..1439, and are deduplicated, sorted and cut to the first four. For
    /// example "600, 90,abc,90,1500" gives [90, 600]. If no entry survives, the single
    /// BackupDailyAtMinutes value is used when it is in range.
    /// </summary>
    public static IReadOnlyList<int> Times(StoreSettings s)
    {
        var fromList = s.BackupTimes;
        if (fromList is { Length: > 0 })
        {
            var set = fromList
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(t => int.TryParse(t, NumberStyles.None, CultureInfo.InvariantCulture, out var v)
                    ? v
                    : -1)
                .Where(m => m is >= 0 and < 1440)
                .Distinct()
                .Order()
                .Take(4)
                .ToList();
            if (set.Count > 0) return set;
        }

        return s.BackupDailyAtMinutes is { } one and >= 0 and < 1440 ? [one] : [];
    }

    public static string? TimesText(IReadOnlyList<int> minutes) =>
        minutes.Count == 0 ? null : string.Join(',', minutes.Order());

    /// <summary>
    /// Returns null when the list is acceptable, including an empty list or a single time. The gap
    /// from the last time wraps to the first time plus one day: [1430, 10] sorts to [10, 1430], and
    /// 1430 is then compared with 1450, a gap of 20, so the message names 23:50 and 00:10.
    /// </summary>
    public static string? TimesProblem(IReadOnlyList<int> minutes)
    {
        if (minutes.Count > 4)
            return "Choose at most 4 times a day.";
        var sorted = minutes.Order().ToList();
        if (sorted.Distinct().Count() != sorted.Count)
            return "The same time is there twice.";
        const int day = 24 * 60;
        for (var i = 0; i < sorted.Count && sorted.Count > 1; i++)
        {
            var next = i + 1 < sorted.Count ? sorted[i + 1] : sorted[0] + day;
            if (next - sorted[i] < MinGapMinutes)
                return $"Leave at least {MinGapMinutes} minutes between two backup times " +
                       $"({TimeOfDay.Text(sorted[i])} and {TimeOfDay.Text(next % day)}).";
        }

        return null;
    }

    /// <summary>
    /// With no times, the next backup is the last backup plus the interval, or now if there has
    /// never been one. With times, slots for yesterday, today and tomorrow in Karachi time are
    /// converted to UTC. Yesterday's slots make sure some slot lies at or before now, and
    /// tomorrow's make sure one lies after it. For example, with times [120], now 03:00 Karachi and
    /// the last scheduled backup at 02:01, latest is today's 02:00, so tomorrow's 02:00 is
    /// returned.
    /// </summary>
    public static DateTime NextDueUtc(StoreSettings s, BackupDefaults d, DateTime nowUtc)
    {
        var times = Times(s);
        if (times.Count == 0)
            return s.LastBackupAtUtc is { } last
                ? last + d.Every
                : nowUtc;

        var local = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), SystemClock.Karachi);
        var today = local.Date;
        var candidates = new[] { -1, 0, 1 }
            .SelectMany(day => times.Select(t => today.AddDays(day).AddMinutes(t)))
            .Order()
            .Select(l => TimeZoneInfo.ConvertTimeToUtc(
                DateTime.SpecifyKind(l, DateTimeKind.Unspecified), SystemClock.Karachi))
            .ToList();
        var nowUtcKind = DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc);
        var latest = candidates.Last(x => x <= nowUtcKind);

        // A store that has never backed up is due at once.
        if (s.LastScheduledBackupAtUtc is null
            && s.LastBackupAtUtc is null)
            return nowUtc;
        // A missed slot returns latest, which is already in the past, so IsDue reports true.
        if (s.LastScheduledBackupAtUtc is not { } scheduled || scheduled < latest)
            return latest;

        return candidates.First(x => x > latest);
    }

    public static bool IsDue(StoreSettings s, BackupDefaults d, DateTime nowUtc) =>
        NextDueUtc(s, d, nowUtc) <= nowUtc;

    /// <summary>
    /// Never backed up counts as overdue; otherwise more than the threshold in days must have
    /// passed.
    /// </summary>
    public static bool IsOverdue(StoreSettings s, DateTime nowUtc)
    {
        if (s.LastBackupAtUtc is not { } last) return true;
        var warnAfterDays = s.BackupWarnAfterDays is { } warn and >= 1 and <= MaxWarnAfterDays
            ? s.BackupWarnAfterDays
            : 2;
        return nowUtc - last > TimeSpan.FromDays(warnAfterDays);
    }
}
