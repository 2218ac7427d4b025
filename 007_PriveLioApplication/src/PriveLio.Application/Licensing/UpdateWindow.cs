using System.Globalization;
using PriveLio.Domain.Common;

namespace PriveLio.Application.Licensing;

// The store's quiet hours, as minutes of the day. Times are written as `HH:mm` and parsed with the invariant
// culture; a window whose start equals its end is empty, and one whose end is before its start runs past midnight.

public static class UpdateWindow
{
    public static bool TryParse(string? text, out int minutes)
    {
        minutes = 0;
        if (!TimeOnly.TryParseExact(text?.Trim(), ["HH:mm", "H:mm"], CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var time))
        {
            return false;
        }

        minutes = (time.Hour * 60) + time.Minute;
        return true;
    }

    public static string Format(int minutes) => $"{(minutes / 60) % 24:00}:{minutes % 60:00}";

    public static bool Contains(int start, int end, int now)
    {
        if (start == end)
        {
            return false;
        }

        return start < end ? now >= start && now < end : now >= start || now < end;
    }

    public static int LocalMinutes(DateTime utc)
    {
        var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), SystemClock.Karachi);
        return (local.Hour * 60) + local.Minute;
    }
}
