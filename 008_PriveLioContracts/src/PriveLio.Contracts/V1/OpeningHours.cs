using System;
using System.Collections.Generic;
using System.Linq;

namespace PriveLio.Contracts.V1;

/// <summary>One weekday of the shop's weekly hours: closed, or a local HH:mm opens/closes pair.</summary>
public sealed record OpeningDayDto(string Day, bool Closed, string? Opens, string? Closes);

/// <summary>The shop's weekly opening hours, in its own local time, or "not set" when the shop never entered them.</summary>
/// <remarks>
/// When <see cref="Set"/> is true, <see cref="Days"/> always carries all seven weekdays,
/// Monday first.
/// </remarks>
public sealed record OpeningHoursDto(
    bool Set,
    IReadOnlyList<OpeningDayDto> Days,
    int Version)
{
    /// <summary>How many minutes away from the opening hours a shift may open before it earns a notice.</summary>
    public const int FarMinutes = 60;

    /// <summary>The shop's weekday keys, Monday first — and the order <see cref="Days"/> is always in.</summary>
    public static IReadOnlyList<string> DayKeys { get; } =
        ["mon", "tue", "wed", "thu", "fri", "sat", "sun"];

    /// <summary>The smallest shape an unset OpeningHours document produces.</summary>
    public static OpeningHoursDto Default { get; } =
        new(false, Array.Empty<OpeningDayDto>(), 0);

    /// <summary>Two documents are equal when their flag, version and days, in order, are.</summary>
    public bool Equals(OpeningHoursDto? other) =>
        other is not null && Set == other.Set && Version == other.Version && Days.SequenceEqual(other.Days);

    public override int GetHashCode() => HashCode.Combine(Set, Version, Days.Count);

    /// <summary>A readable English name for a weekday key ("mon" -> "Monday"), or the key itself when there is nothing better to say.</summary>
    public static string DayName(string key) => key switch
    {
        "mon" => "Monday",
        "tue" => "Tuesday",
        "wed" => "Wednesday",
        "thu" => "Thursday",
        "fri" => "Friday",
        "sat" => "Saturday",
        "sun" => "Sunday",
        _ => key,
    };

    /// <summary>The key a .NET <see cref="DayOfWeek"/> maps to, for reading the saved row that belongs to "now".</summary>
    public static string KeyOf(DayOfWeek day) => day switch
    {
        DayOfWeek.Monday => "mon",
        DayOfWeek.Tuesday => "tue",
        DayOfWeek.Wednesday => "wed",
        DayOfWeek.Thursday => "thu",
        DayOfWeek.Friday => "fri",
        DayOfWeek.Saturday => "sat",
        _ => "sun",
    };

    /// <summary>Whether a proposed set of opening hours is a complete, well-formed week. Empty when it is.</summary>
    public static Dictionary<string, string> Validate(bool set, IReadOnlyList<OpeningDayDto>? days)
    {
        var errors = new Dictionary<string, string>();
        if (!set) return errors;
        if (days is null || days.Count != DayKeys.Count ||
            !DayKeys.SequenceEqual(days.Select(d => (d.Day ?? string.Empty).Trim().ToLowerInvariant())))
        {
            errors["days"] = "Send the seven weekdays, Monday (mon) to Sunday (sun), each once.";
            return errors;
        }

        for (var i = 0; i < days.Count; i++)
        {
            var day = days[i];
            if (day.Closed) continue;
            if (BusinessDaySettingsDto.MinutesOf(day.Opens) is null)
                errors[$"days[{i}].opens"] = "Enter when the shop opens, as HH:mm (e.g. 09:00).";
            if (BusinessDaySettingsDto.MinutesOf(day.Closes) is null)
                errors[$"days[{i}].closes"] = "Enter when the shop closes, as HH:mm (e.g. 22:00; a time after midnight such as 02:00 is on the next day).";
        }

        return errors;
    }

    /// <summary>The days rewritten in their canonical key/HH:mm form, ready to be saved. Assumes <see cref="Validate"/> found no mistakes.</summary>
    public static IReadOnlyList<OpeningDayDto> Clean(IReadOnlyList<OpeningDayDto> days) =>
        days.Select(d => d.Closed
                ? new OpeningDayDto(d.Day.Trim().ToLowerInvariant(), true, null, null)
                : new OpeningDayDto(
                    d.Day.Trim().ToLowerInvariant(),
                    false,
                    BusinessDaySettingsDto.TimeOf(BusinessDaySettingsDto.MinutesOf(d.Opens)!.Value),
                    BusinessDaySettingsDto.TimeOf(BusinessDaySettingsDto.MinutesOf(d.Closes)!.Value)))
            .ToList();

    /// <summary>One weekday's hours, in words — "09:00 to 22:00", "Closed", or "Open all day" when its opens and closes are the same moment.</summary>
    public static string HoursText(OpeningDayDto day)
    {
        if (day.Closed) return "Closed";
        var opens = BusinessDaySettingsDto.MinutesOf(day.Opens);
        var closes = BusinessDaySettingsDto.MinutesOf(day.Closes);
        if (opens is null || closes is null) return "Closed";
        if (closes == opens) return "Open all day";
        return day.Opens + " to " + day.Closes + (closes < opens ? " (next day)" : string.Empty);
    }

    /// <summary>
    /// The week's hours, condensed for a label or a Settings page — "Mon–Sat
    /// 09:00 to 22:00; Sun closed" — grouping consecutive days that share the
    /// same hours. Null when the shop never entered them at all.
    /// </summary>
    public string? Summary()
    {
        if (!Set || Days.Count != DayKeys.Count) return null;
        var groups = new List<string>();
        var start = 0;
        for (var i = 1; i <= Days.Count; i++)
        {
            if (i < Days.Count && HoursText(Days[i]) == HoursText(Days[start])) continue;
            var from = DayName(Days[start].Day)[..3];
            var to = DayName(Days[i - 1].Day)[..3];
            var hours = HoursText(Days[start]);
            groups.Add(
                (i - 1 == start ? from : from + "–" + to) + " " +
                (hours == "Closed" ? "closed" : hours == "Open all day" ? "open all day" : hours));
            start = i;
        }

        return string.Join("; ", groups);
    }

    /// <summary>
    /// A polite note about <paramref name="localNow"/> being far from the
    /// shop's opening hours (either direction), or null when it's on the hours
    /// or there are none. Never a refusal — opening a shift always works; this
    /// only warns, it doesn't block.
    /// </summary>
    public string? ShiftNotice(DateTime localNow)
    {
        if (!Set || Days.Count != DayKeys.Count) return null;

        // The shop's nearest open (or reopen) moment, checked against today and
        // both neighbours so an instant just after midnight still knows where
        // yesterday's 22:00–02:00 evening reaches.
        var now = localNow;
        var nearest = double.MaxValue;
        for (var offset = -1; offset <= 1; offset++)
        {
            var date = now.Date.AddDays(offset);
            var day = Days[DayKeys.ToList().IndexOf(KeyOf(date.DayOfWeek))];
            if (day.Closed) continue;
            var opens = BusinessDaySettingsDto.MinutesOf(day.Opens);
            var closes = BusinessDaySettingsDto.MinutesOf(day.Closes);
            if (opens is null || closes is null) continue;
            var openStart = date.AddMinutes(opens.Value);
            var openEnd = date.AddMinutes(closes.Value <= opens.Value ? closes.Value + 1440 : closes.Value);
            if (now >= openStart && now <= openEnd) return null;
            nearest = Math.Min(nearest, now < openStart
                ? (openStart - now).TotalMinutes
                : (now - openEnd).TotalMinutes);
        }

        if (nearest < FarMinutes) return null;
        var today = Days[DayKeys.ToList().IndexOf(KeyOf(now.DayOfWeek))];
        var dayName = DayName(today.Day);
        return today.Closed
            ? $"The shop's opening hours say it is closed on {dayName}s. You can still open the shift."
            : $"It is {now:HH:mm}, outside the shop's opening hours on {dayName}s ({HoursText(today)}). You can still open the shift.";
    }
}

/// <summary>Replace the weekly opening-hours document; <paramref name="ExpectedVersion"/> is the version that was read.</summary>
public sealed record SaveOpeningHoursRequest(
    bool Set,
    IReadOnlyList<OpeningDayDto> Days,
    int ExpectedVersion);
