using System;
using System.Globalization;
using System.Text;

namespace PriveLio.Contracts.V1;

/// <summary>
/// How a shop writes a date, and groups the thousands in a number — the
/// dd-MM-yyyy and comma-grouped shapes printed on a label and a report all
/// borrowed from this one place. The formatter bakes the separators into the
/// format strings and spells them out with the invariant culture, so no
/// thread's culture can slip a comma decimal separator into a document.
/// </summary>
public sealed record DocumentFormat(
    string DateFormat = "dd-MM-yyyy",
    string NumberGrouping = "western")
{
    /// <summary>The shape of the published default row.</summary>
    public static DocumentFormat Default { get; } = new();

    /// <summary>True when this is the published default row.</summary>
    public bool IsDefault =>
        DateFormat == "dd-MM-yyyy" && NumberGrouping == "western";

    /// <summary>A date, written the way this document format writes dates.</summary>
    public string Date(DateOnly date) => date.ToString(DateFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// A moment, written in the shop's own time: the date then the time of day.
    /// The caller converts to local time first, so the day and the time agree.
    /// </summary>
    public string DateAndTime(DateTime local) =>
        local.ToString(DateFormat + " HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// A money value, to two decimal places, with this format's own thousands
    /// separator — "1,234,567.80" under the default.
    /// </summary>
    public string Money(decimal value) => Group(value.ToString("0.00", CultureInfo.InvariantCulture));

    /// <summary>
    /// A quantity, at most three decimal places (so a multi-measure unit's
    /// fractional stock still shows its shape) and this format's own thousands
    /// separator.
    /// </summary>
    public string Qty(decimal value) => Group(value.ToString("0.###", CultureInfo.InvariantCulture));

    /// <summary>A whole-ish number (a percentage, a margin) at most two decimal places.</summary>
    public string Number(decimal value) => Group(value.ToString("0.##", CultureInfo.InvariantCulture));

    /// <summary>A count of rows — staff, products, orders — with this format's separator.</summary>
    public string Number(int value) => Group(value.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Put this format's thousands separator into a plain, invariant-culture
    /// number string, keeping its decimal point where it is — "1234567.80"
    /// becomes "1,234,567.80" under western grouping, and "12,34,567.80" under
    /// south_asian.
    /// </summary>
    private string Group(string plain)
    {
        var negative = plain.StartsWith('-');
        var start = negative ? 1 : 0;
        var dot = plain.IndexOf('.', StringComparison.Ordinal);
        var whole = plain[start..(dot < 0 ? plain.Length : dot)];
        var fraction = dot < 0 ? string.Empty : plain[dot..];

        var builder = new StringBuilder();
        var lakh = NumberGrouping == "south_asian";
        for (var i = 0; i < whole.Length; i++)
        {
            var remaining = whole.Length - i;
            if (i > 0 && (lakh ? remaining == 3 || (remaining > 3 && (remaining - 3) % 2 == 0)
                              : remaining % 3 == 0))
                builder.Append(',');
            builder.Append(whole[i]);
        }

        return (negative ? "-" : string.Empty) + builder + fraction;
    }
}
