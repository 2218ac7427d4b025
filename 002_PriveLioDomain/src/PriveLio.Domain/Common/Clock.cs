namespace PriveLio.Domain.Common;

/// <summary>The time, and the shop's dates, as the store sees them.</summary>
public interface IClock
{
    DateTime UtcNow { get; }
    /// <summary>The trading day an instant belongs to.</summary>
    DateOnly BusinessDate(DateTime utc);
    /// <summary>The calendar date in Karachi of an instant.</summary>
    DateOnly CalendarDate(DateTime utc);
}

public sealed class SystemClock : IClock
{
    public static readonly TimeZoneInfo Karachi =
        TimeZoneInfo.TryFindSystemTimeZoneById("Asia/Karachi", out var iana) ? iana
        : TimeZoneInfo.TryFindSystemTimeZoneById("Pakistan Standard Time", out var windows) ? windows
        : TimeZoneInfo.CreateCustomTimeZone("PKT", TimeSpan.FromHours(5), "Pakistan", "PKT");

    public DateTime UtcNow => DateTime.UtcNow;

    public DateOnly BusinessDate(DateTime utc) => CalendarDate(utc);

    public DateOnly CalendarDate(DateTime utc) =>
        DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Karachi));
}
