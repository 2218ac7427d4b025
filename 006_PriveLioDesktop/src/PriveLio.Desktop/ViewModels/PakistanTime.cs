using System.Globalization;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// The clock in Pakistan. Times are shown on it, whatever clock the store PC itself runs on.
///
/// Reads Windows' own clock for Karachi ("Pakistan Standard Time", or "Asia/Karachi" where the
/// IANA names are used). A machine that has neither still gets the right time: a clock that
/// runs a fixed five hours ahead.
/// </summary>
public static class PakistanTime
{
    private static TimeZoneInfo Find()
    {
        foreach (var id in new[] { "Pakistan Standard Time", "Asia/Karachi" })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (Exception e) when (e is TimeZoneNotFoundException or InvalidTimeZoneException)
            {
            }
        }

        return TimeZoneInfo.CreateCustomTimeZone("PKT", TimeSpan.FromHours(5), "Pakistan", "Pakistan");
    }

    private static readonly TimeZoneInfo Zone = Find();

    /// <summary>An instant in Pakistan's own time.</summary>
    public static DateTime Of(DateTime utc) => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Zone);

    /// <summary>The hour and minute of an instant, in Pakistan — not the PC's own clock.</summary>
    public static string Clock(DateTime utc) => Of(utc).ToString("HH:mm", CultureInfo.InvariantCulture);
}
