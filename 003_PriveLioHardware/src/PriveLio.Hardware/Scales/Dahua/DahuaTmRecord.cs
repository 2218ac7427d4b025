using System.Text;

namespace PriveLio.Hardware.Scales.Dahua;

/// <summary>
/// A reply to a request for sales records.
/// </summary>
/// <remarks>
/// A record reply is <c>0j</c> (or <c>0e</c> for a negative record), a
/// four-digit number, <c>a</c>, at least fifty figures (see
/// <see cref="DahuaTmRecord.ParseBody" />) and <c>bc</c>. The reply
/// <c>0j&lt;number&gt;ac</c> says that the scale has nothing further under
/// that number.
/// </remarks>
/// <param name="Raw">The reply, with nothing removed that the scale sent.</param>
/// <param name="Number">The four-digit number the reply carries, when it has one.</param>
/// <param name="End">
/// That the reply is an end marker: no record follows under
/// <see cref="Number" />.
/// </param>
/// <param name="Record">The record, when the reply carries one.</param>
/// <param name="Problem">What is wrong with the reply, when it does not even parse.</param>
public sealed record DahuaTmRecordReply(
    string Raw,
    int? Number,
    bool End,
    DahuaTmRecord? Record,
    string? Problem)
{
    /// <summary>Whether the reply is a record rather than an end marker or an unreadable line.</summary>
    public bool IsRecord => Record is not null;

    /// <summary>
    /// Reads one record reply, or says why the line will not do. Every byte
    /// is checked and none is changed.
    /// </summary>
    public static DahuaTmRecordReply Parse(string? line)
    {
        var raw = line ?? string.Empty;
        var kind = DahuaTmReply.KindOf(raw);
        if (kind is not (DahuaTmReplyKind.Record or DahuaTmReplyKind.NegativeRecord))
        {
            return new DahuaTmRecordReply(raw, null, false, null,
                raw.Length == 0
                    ? "The scale sent an empty reply."
                    : "Not a sales record reply: it does not start with 0j or 0e (" + DahuaTmReply.Printable(raw) + ").");
        }

        var number = raw.Length >= 6 && int.TryParse(raw.AsSpan(2, 4),
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var parsed)
            ? parsed : (int?)null;

        // "…ac" with no figures before it: the scale has nothing further
        // under that number.
        if (raw.Length >= 8 && raw[6] == 'a' && raw[7] == 'c')
            return new DahuaTmRecordReply(raw, number, true, null, null);

        if (number is null)
        {
            return new DahuaTmRecordReply(raw, null, false, null,
                "The record number is not 4 digits.");
        }

        var figures = raw.IndexOf('a', 6);
        if (figures < 0)
        {
            return new DahuaTmRecordReply(raw, number, false, null,
                "The record has no 'a' before its figures.");
        }
        // The figures run up to the "bc" that closes the reply.
        var marker = raw.IndexOf("bc", figures + 1, StringComparison.Ordinal);
        if (marker < 0)
        {
            return new DahuaTmRecordReply(raw, number, false, null,
                "The record has no 'bc' after its figures (cut short?).");
        }
        var body = raw[(figures + 1)..marker];
        if (body.Length < 50)
        {
            return new DahuaTmRecordReply(raw, number, false, null,
                $"The record has {body.Length} figures; at least 50 are needed.");
        }

        try
        {
            return new DahuaTmRecordReply(raw, number, false,
                DahuaTmRecord.ParseBody(body, kind == DahuaTmReplyKind.NegativeRecord), null);
        }
        catch (FormatException ex)
        {
            return new DahuaTmRecordReply(raw, number, false, null, ex.Message);
        }
    }
}

/// <summary>
/// One sales record, as the scale keeps it: the time it belongs to, the item
/// that sold, its weight, its price, what discount it carried and the
/// amounts.
/// </summary>
/// <remarks>
/// The body of a record (the fifty digits between the four-digit number and
/// the marker that closes the reply):
/// 2 year, 2 month (the month plus 16 times the weigh mode), 2
/// day, 2 hour, 2 minute, 2 department, 2 shop, 4 PLU, 5 weight, 6 unit
/// price, 7 amount before discount, 7 amount, 7 discount. The discount is
/// stored multiplied by 512 plus twice the repricing level, plus 1 when a
/// discount was applied.
/// </remarks>
public sealed record DahuaTmRecord(
    int Year,
    int Month,
    int WeighMode,
    int Day,
    int Hour,
    int Minute,
    int Department,
    int Shop,
    int Plu,
    long Weight,
    long UnitPrice,
    long AmountBeforeDiscount,
    long Amount,
    long DiscountPacked,
    bool Negative,
    string Body)
{
    /// <summary>The field order and widths of the body.</summary>
    private static readonly int[] Widths = { 2, 2, 2, 2, 2, 2, 2, 4, 5, 6, 7, 7, 7 };

    /// <summary>The discount; negative in a negative record.</summary>
    public long Discount => DiscountPacked / 512 * (Negative ? -1 : 1);

    /// <summary>The repricing level recorded.</summary>
    public int DiscountRatio => (int)(DiscountPacked % 512 / 2);

    /// <summary>Whether a discount was applied to the item.</summary>
    public bool Discounted => DiscountPacked % 2 == 1;

    /// <summary>The time the sale belongs to, read from the scale's clock.</summary>
    public DateTime SoldAt => new(Year, Month, Day, Hour, Minute, 0);

    /// <summary>
    /// Reads the body: its first 50 figures, which must be digits; any
    /// figures after them are ignored.
    /// </summary>
    /// <exception cref="FormatException">Fewer than 50 figures; not decimal; or not a month or a date and time that exists.</exception>
    public static DahuaTmRecord ParseBody(string figures, bool negative)
    {
        if (figures.Length < 50)
            throw new FormatException($"A record has at least 50 figures; this one has {figures.Length}.");
        var body = figures[..50];
        if (!body.All(char.IsAsciiDigit))
            throw new FormatException($"A record's 50 figures are digits only: {DahuaTmReply.Printable(body)}.");

        var fields = new long[Widths.Length];
        var offset = 0;
        for (var index = 0; index < Widths.Length; index++)
        {
            fields[index] = long.Parse(body.AsSpan(offset, Widths[index]), System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture);
            offset += Widths[index];
        }

        var monthWeighMode = (int)fields[1];
        var weighMode = monthWeighMode / 16;
        var month = monthWeighMode % 16;
        var year = 2000 + (int)fields[0];
        var day = (int)fields[2];
        var hour = (int)fields[3];
        var minute = (int)fields[4];
        if (month is < 1 or > 12 || weighMode > 2)
            throw new FormatException($"The record's month field {monthWeighMode:00} is not a month (1–12) plus 16 × a weigh mode (0–2).");
        if (day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59)
            throw new FormatException($"The record's date and time {year}-{month:00}-{day:00} {hour:00}:{minute:00} does not exist.");

        var sign = negative ? -1 : 1;
        return new DahuaTmRecord(year, month, weighMode, day, hour, minute, (int)fields[5], (int)fields[6], (int)fields[7],
            fields[8] * sign, fields[9], fields[10] * sign, fields[11] * sign, fields[12], negative, body);
    }

    /// <summary>The record body, as a scale that answers a query would send it.</summary>
    public string ToBody()
    {
        var values = new long[]
        {
            Year - 2000, Month + 16 * WeighMode, Day, Hour, Minute, Department, Shop, Plu,
            Math.Abs(Weight), UnitPrice, Math.Abs(AmountBeforeDiscount), Math.Abs(Amount), DiscountPacked,
        };
        var body = new StringBuilder(50);
        for (var index = 0; index < Widths.Length; index++)
            body.Append(DahuaTm.D(values[index], Widths[index]));
        return body.ToString();
    }

    /// <summary>The full reply for this record under record <paramref name="number" />.</summary>
    public string ToReply(int number) =>
        $"0{(Negative ? 'e' : 'j')}{DahuaTm.D(number, 4)}a{ToBody()}bc";

    /// <summary>
    /// The reply that says the scale has nothing further under
    /// <paramref name="number" />.
    /// </summary>
    public static string EndReply(int number) =>
        "0j" + DahuaTm.D(number, 4) + "ac";

    /// <summary>The value the scale files under a discount of <paramref name="discount"/> at level <paramref name="ratio"/>.</summary>
    public static long PackDiscount(long discount, int ratio, bool discounted) =>
        Math.Abs(discount) * 512 + ratio * 2 + (discounted ? 1 : 0);
}
