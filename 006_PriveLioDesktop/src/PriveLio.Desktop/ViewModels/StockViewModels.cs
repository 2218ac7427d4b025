/*
 * Turns one stock lot plus its base unit code into shelf display strings: expiry, batch, place,
 * quantity, days-left wording, a colour tone and a received line. Each property is recomputed from
 * the lot on every read.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One lot, with the small wording the shelf needs — "14 days left" rather than a raw DaysLeft.</summary>
public sealed record StockLotRow(StockLotDto L, string BaseUnitCode)
{
    public string ExpiryText   => L.ExpiryDate is { } d ? Periods.Date(d) : "No date";
    public string BatchText    => L.BatchNo ?? "—";
    /// <summary>
    /// Only "sellable" lots show the bare location; any other state is appended in brackets.
    /// </summary>
    public string Place        => L.State == "sellable" ? L.Location : $"{L.Location} ({L.State})";
    public string QtyText      => $"{Fmt.Qty(L.Qty)} {BaseUnitCode}";
    /// <summary>
    /// Negative counts read as past days, singular only at -1, so -1 gives "Expired 1 day ago" and
    /// -5 gives "Expired 5 days ago"; zero is "Expires today".
    /// </summary>
    public string DaysText     => L.DaysLeft is { } n
                                    ? n < 0 ? $"Expired {-n} day{(n == -1 ? "" : "s")} ago"
                                    : n == 0 ? "Expires today"
                                    : $"{n} day{(n == 1 ? "" : "s")} left"
                                    : "Date not known";
    /// <summary>For the colour cue.</summary>
    public string Tone         => L.DaysLeft switch { <= 0 => "danger", <= 30 => "warning", not null => "success", null => "neutral" };
    /// <summary>
    /// The document text is added after a middle dot only when the lot has one.
    /// </summary>
    public string ReceivedText => "From " + Periods.Date(L.FirstReceivedOn) + (L.FirstDocument is { } d ? " · " + d : "");
}
