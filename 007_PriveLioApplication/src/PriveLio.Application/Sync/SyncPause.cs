/*
 * Works out the daily sync pause, given as minutes of the day in Karachi time, and combines it
 * with the manual pause. The scheduled pause is lifted while SyncResumedUntilUtc lies in the
 * future. Unpaired stores are never paused. UntilUtc and ScheduledDetail report when the scheduled
 * window ends.
 */
using System.Globalization;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;

namespace PriveLio.Application.Sync;

public static class SyncPause
{
    /// <summary>
    /// For example, 90 gives "01:30".
    /// </summary>
    public static string Time(int minute) => $"{minute / 60:00}:{minute % 60:00}";

    /// <summary>
    /// Accepts "7:05" or "07:05", both giving 425; null or unparsable text gives null.
    /// </summary>
    public static int? Minute(string? text) =>
        text is not null
        && TimeOnly.TryParseExact(text.Trim(), new[] { "HH:mm", "H:mm" }, CultureInfo.InvariantCulture,
            DateTimeStyles.None, out var time)
            ? time.Hour * 60 + time.Minute
            : null;

    public static int MinuteOfDay(DateTime utc)
    {
        var karachi = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(utc, DateTimeKind.Utc), SystemClock.Karachi);
        return karachi.Hour * 60 + karachi.Minute;
    }

    /// <summary>
    /// Equal bounds mean there is no window. The range includes from and excludes to. When from is
    /// greater than to, the window crosses midnight: for 1320..360 (22:00 to 06:00), minutes 1400
    /// and 300 are inside and 600 is outside.
    /// </summary>
    public static bool InHours(int from, int to, int minute)
    {
        if (from == to) return false;
        if (from < to) return minute >= from && minute < to;
        return minute >= from || minute < to;
    }

    public static bool ScheduledNow(StoreSettings s, DateTime nowUtc) =>
        s.SyncScheduleOn
        && InHours(s.SyncPauseFromMinute, s.SyncPauseToMinute, MinuteOfDay(nowUtc))
        && !(s.SyncResumedUntilUtc > nowUtc);

    public static bool PausedNow(StoreSettings s, DateTime nowUtc) =>
        s.IsPaired && (s.SyncPaused || ScheduledNow(s, nowUtc));

    /// <summary>
    /// A manual pause has no end time, so only a scheduled pause gets one.
    /// </summary>
    public static DateTime? UntilUtc(StoreSettings s, DateTime nowUtc) =>
        s.IsPaired && !s.SyncPaused && ScheduledNow(s, nowUtc)
            ? HoursEndUtc(nowUtc, s.SyncPauseFromMinute, s.SyncPauseToMinute)
            : null;

    /// <summary>
    /// The end falls on the current Karachi date unless the window crosses midnight and now is in
    /// its evening part. For 22:00 to 06:00, at 23:00 the end is tomorrow's 06:00, and at 02:00 it
    /// is today's 06:00.
    /// </summary>
    public static DateTime HoursEndUtc(DateTime nowUtc, int from, int to)
    {
        var karachi = TimeZoneInfo.ConvertTimeFromUtc(
            DateTime.SpecifyKind(nowUtc, DateTimeKind.Utc), SystemClock.Karachi);
        var minute = karachi.Hour * 60 + karachi.Minute;
        var endDay = karachi.Date;
        if (from > to && minute >= from) endDay = endDay.AddDays(1);
        return TimeZoneInfo.ConvertTimeToUtc(
            DateTime.SpecifyKind(endDay.AddMinutes(to), DateTimeKind.Unspecified), SystemClock.Karachi);
    }

    public static SyncScheduleDto ScheduleOf(StoreSettings s) => new(
        s.SyncScheduleOn, Time(s.SyncPauseFromMinute), Time(s.SyncPauseToMinute));

    public static string Words(StoreSettings s) =>
        $"every day from {Time(s.SyncPauseFromMinute)} to {Time(s.SyncPauseToMinute)} (Pakistan time)";

    public static string ScheduledDetail(StoreSettings s, DateTime nowUtc) =>
        $"Sync pauses by itself {Words(s)}: paused until " +
        $"{Time(MinuteOfDay(HoursEndUtc(nowUtc, s.SyncPauseFromMinute, s.SyncPauseToMinute)))}. " +
        "Records wait safely on the store PC and go when it resumes; billing goes on.";
}
