using System.Globalization;
using PriveLio.Contracts.V1;

namespace PriveLio.Printing;

/// <summary>
/// One number, one date, one tender format for every surface that prints.
/// </summary>
public static class Fmt
{
    // InvariantCulture's digits are ASCII. Pin the format at the seam rather
    // than let the culture decide.
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    public static string Money(this decimal value) => value.ToString("#,##0.00", Invariant);
    public static string Qty(this decimal value) => value.ToString("#,##0.###", Invariant);
    public static string Rate(decimal value) => "@" + value.ToString("0.##", Invariant) + "%";

    // Linux names the zone "Asia/Karachi", Windows "Pakistan Standard Time";
    // a fixed +05:00 zone is the last resort.
    private static readonly TimeZoneInfo Karachi =
        TimeZoneInfo.TryFindSystemTimeZoneById("Asia/Karachi", out var karachi) ? karachi
        : TimeZoneInfo.TryFindSystemTimeZoneById("Pakistan Standard Time", out var pakistan) ? pakistan
        : TimeZoneInfo.CreateCustomTimeZone("PKT", TimeSpan.FromHours(5), "Pakistan", "PKT");

    public static string LocalTime(this DateTime utc)
        => TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), Karachi)
        .ToString("dd-MM-yyyy HH:mm", Invariant);

    public static string Tender(TenderDto t) => t switch
    {
        TenderDto.Cash => "Cash",
        TenderDto.Card => "Card",
        TenderDto.BankTransfer => "Bank transfer",
        TenderDto.EasyPaisa => "EasyPaisa",
        TenderDto.JazzCash => "JazzCash",
        TenderDto.OnAccount => "On account",
        TenderDto.Advance => "From advance",
        _ => t.ToString(),
    };
}
