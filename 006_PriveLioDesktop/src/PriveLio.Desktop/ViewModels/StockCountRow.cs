/*
 * Turns one stock count into display text for a list row: a status label, a tone keyed on the
 * status, progress, who started it, and a result line.
 */
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using Fmt = PriveLio.Printing.Fmt;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One stock count in the list, in words.</summary>
public sealed record StockCountRow(StockCountDto C)
{
    public string Status => StockReportDocs.CountStatus(C.Status);

    /// <summary>
    /// Statuses other than "counting" and "posted" share the muted tone.
    /// </summary>
    public string Tone => C.Status switch
    {
        "counting" => "warning",
        "posted" => "success",
        _ => "muted",
    };

    public string Progress => $"{C.Counted:#,##0} of {C.Lines:#,##0}";

    public string Started => Fmt.LocalTime(C.CreatedAtUtc) + (C.CreatedBy is { } by ? " · " + by : string.Empty);

    /// <summary>
    /// An open count gives a running difference count with singular wording for one; any other
    /// status reads "Nothing posted".
    /// </summary>
    public string Result => C.Status == "posted"
        ? $"{C.WithVariance} differed · found Rs {Fmt.Money(C.GainValue)} · missing Rs {Fmt.Money(C.LossValue)}"
        : C.Status == "counting"
            ? C.WithVariance switch
            {
                0 => "No differences so far",
                1 => "1 differs so far",
                var n => $"{n} differ so far",
            }
            : "Nothing posted";
}
