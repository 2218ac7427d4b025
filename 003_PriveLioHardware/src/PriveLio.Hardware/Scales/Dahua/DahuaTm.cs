using System.Globalization;
using System.Text;

namespace PriveLio.Hardware.Scales.Dahua;

// The ASCII commands a Dahua TM scale takes. Each command is one line of printable ASCII ended with CRLF.
// Items go down as one "!0V" line each: fixed-width numeric fields followed by three name lines, where
// text is sent as three ASCII digits per character code. Hotkeys are four rows of 36 PLU codes each.
//
// An item carries a weigh mode: 0 weight / 1 count / 2 fixed price.
public static class DahuaTm
{
    public const int DefaultTcpPort = 4001;

    public const int DefaultBaudRate = 9600;

    public const int MinPlu = 1;
    public const int MaxPlu = 4000;

    public const int NameCharsPerLine = 25;
    public const int NameLineCount = 3;

    public const int KeysPerRow = 36;
    public const int KeyRows = 4;
    public const int MaxKeys = KeysPerRow * KeyRows;    // 144

    public const int RecordBodyLength = 50;

    // Records are numbered from 1 to 9999.
    public const int MaxRecordNumber = 9999;

    public const string LineEnd = "\r\n";
    public const string ClearRecords = "!0HA";
    public const string ClearItems = "!0IA";

    // A command is one line of printable ASCII — text is sent as three-digit codes.
    public static byte[] Frame (string command)
    {
        if (command.Any(c => c is < ' ' or > '~'))
            throw new ArgumentException("A Dahua TM command is printable ASCII only.", nameof(command));
        return Encoding.ASCII.GetBytes(command + LineEnd);
    }

    // An item, in the scale's own order — PLU, code, price, weigh mode, advertisement fields, shelf life,
    // EAN-13, tare, label, the remaining advertisement fields, then the three name lines.
    public static string Item (DahuaTmItem item)
    {
        item.Validate();
        var advertisements = item.Advertisements;
        var line = new StringBuilder(160);
        line.Append("!0V").Append(D(item.Plu, 4)).Append('A').Append(item.Code)
            .Append(D(item.Price, 6)).Append(D(item.WeighMode, 1))
            .Append(D(advertisements[0], 2)).Append(D(advertisements[1], 2))
            .Append(D(advertisements[2], 2)).Append(D(item.ShelfLifeDays, 3))
            .Append(D(advertisements[4], 2)).Append(D(advertisements[3], 2))
            .Append(item.Ean13).Append(D(item.Tare, 5)).Append(D(item.LabelNo, 2));
        for (var i = 5; i < 18; i++) line.Append(D(advertisements[i], 2));
        var names = item.NameLines;
        line.Append('B').Append(EncodeText(names.ElementAtOrDefault(0) ?? string.Empty))
            .Append('C').Append(EncodeText(names.ElementAtOrDefault(1) ?? string.Empty))
            .Append('D').Append(EncodeText(names.ElementAtOrDefault(2) ?? string.Empty))
            .Append('E');
        return line.ToString();
    }

    public static DahuaTmItem ParseItem (string command)
    {
        if (!command.StartsWith("!0V", StringComparison.Ordinal) || command.Length < 3 + 81 + 1
            || command[3 + 4] != 'A' || command[3 + 78] != 'B')
            throw new FormatException("Not an item command: !0V, the PLU, A, 73 figures and B.");
        var digits = command.Substring(3, 78).Remove(4, 1);
        if (!digits.All(char.IsAsciiDigit)) throw new FormatException("An item command's fields are digits.");
        var at = 0;
        int Next (int width)
        {
            var value = int.Parse(digits.AsSpan(at, width), NumberStyles.None, CultureInfo.InvariantCulture);
            at += width;
            return value;
        }
        var plu = Next(4);
        var code = digits.Substring(at, 7); at += 7;
        var price = Next(6);
        var weighMode = Next(1);
        int ShelfLife, LabelNo, TareOut = 0;
        string Ean13;
        var advertisements = new int[18];
        advertisements[0] = Next(2); advertisements[1] = Next(2); advertisements[2] = Next(2);
        ShelfLife = Next(3); advertisements[4] = Next(2); advertisements[3] = Next(2);
        Ean13 = digits.Substring(at, 13); at += 13;
        TareOut = Next(5); LabelNo = Next(2);
        for (var i = 5; i < 18; i++) advertisements[i] = Next(2);
        var rest = command.Substring(3 + 78 + 1);
        var bang = rest.IndexOf('C');
        var queue = rest.IndexOf('D');
        var end = rest.IndexOf('E');
        if (bang < 0 || queue < bang || end < queue || end != rest.Length - 1)
            throw new FormatException("An item command ends with its three name lines: …C…D…E.");
        return new DahuaTmItem(plu, code, price, weighMode,
            new[]
            {
                DecodeText(rest.Substring(0, bang)),
                DecodeText(rest[(bang + 1)..queue]),
                DecodeText(rest[(queue + 1)..end]),
            })
        {
            ShelfLifeDays = ShelfLife,
            Ean13 = Ean13,
            Tare = TareOut,
            LabelNo = LabelNo,
            Advertisements = advertisements,
        };
    }

    // Text is a run of three-digit character codes, zero-padded.
    public static string EncodeText (string text)
    {
        var sb = new StringBuilder(text.Length * 3);
        foreach (var c in text)
        {
            if (c is < ' ' or > '~')
                throw new ArgumentException($"'{c}' cannot be sent to the scale: only English letters, digits and punctuation.", nameof(text));
            sb.Append(((int)c).ToString("000", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    public static string DecodeText (string digits)
    {
        if (digits.Length % 3 != 0 || !digits.All(char.IsAsciiDigit))
            throw new FormatException("Text on the scale is a run of 3-digit character codes.");
        var sb = new StringBuilder(digits.Length / 3);
        for (var i = 0; i < digits.Length; i += 3)
            sb.Append((char)int.Parse(digits.AsSpan(i, 3), NumberStyles.None, CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    // Names are held in the till as Unicode; the scale needs printable ASCII. The name is decomposed into
    // base letters and accents and the accents dropped; typographic punctuation maps to plain ASCII, ß, æ
    // and ø are spelled out, and anything else is dropped. Runs of spaces collapse to one.
    public static string ToAscii (string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;
        var result = new StringBuilder(text.Length);
        var normalised = text.Normalize(NormalizationForm.FormD);
        foreach (var raw in normalised)
        {
            var c = raw switch
            {
                '‘' or '’' or '‛' or '′' => '\'',
                '“' or '”' or '″' => '"',
                '‐' or '‑' or '‒' or '–' or '—' or '−' => '-',
                '\t' or '\n' or '\r' or '\u00a0' => ' ',
                '×' => 'x',
                _ => raw,
            };
            switch (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c))
            {
                case System.Globalization.UnicodeCategory.NonSpacingMark:
                    continue; // accent, split off by FormD
                default:
                    if (c is >= ' ' and <= '~') result.Append(c);
                    else if (c == 'ß') result.Append("ss");
                    else if (c is '\xC6' or '\xE6') result.Append(c == 'æ' ? "ae" : "AE");
                    else if (c is '\xD8' or '\xF8') result.Append(c == 'ø' ? 'o' : 'O');
                    // anything else is dropped
                    break;
            }
        }
        return string.Join(' ', result.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }

    // Three-line ASCII description fit for an item name, wrapping on word boundaries where possible.
    public static IReadOnlyList<string> NameLines (string name, int chars = NameCharsPerLine, int lines = NameLineCount)
    {
        chars = Math.Clamp(chars, 1, NameCharsPerLine);
        lines = Math.Clamp(lines, 1, NameLineCount);
        var outLines = new List<string>();
        var current = new StringBuilder();
        foreach (var word in ToAscii(name).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var w = word;
            while (w.Length > 0)
            {
                var available = current.Length == 0 ? chars : chars - current.Length - 1;
                if (w.Length <= available)
                {
                    if (current.Length > 0) current.Append(' ');
                    current.Append(w);
                    w = string.Empty;
                }
                else if (current.Length > 0)
                {
                    outLines.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    outLines.Add(w[..chars]);
                    w = w[chars..];
                }
                if (outLines.Count == lines) return outLines;
            }
        }
        if (current.Length > 0 && outLines.Count < lines) outLines.Add(current.ToString());
        return outLines;
    }

    // One hotkey row — 36 PLU codes, 0 for an empty key.
    public static string HotkeyRow (int row, IReadOnlyList<int> plus)
    {
        if (row is < 0 or >= KeyRows) throw new ArgumentOutOfRangeException(nameof(row), $"The scale has hotkey rows {0:00} to {KeyRows - 1:00}.");
        if (plus.Count != KeysPerRow) throw new ArgumentException($"A hotkey row has {KeysPerRow} keys.", nameof(plus));
        var sb = new StringBuilder(3 + 2 + 1 + KeysPerRow * 4 + 1 + LineEnd.Length);
        sb.Append("!0L").Append(D(row, 2)).Append('A');
        foreach (var p in plus)
        {
            if (p is < 0 or > MaxPlu) throw new ArgumentOutOfRangeException(nameof(plus), $"A hotkey holds PLU {MinPlu} to {MaxPlu}, or 0 for none.");
            sb.Append(D(p, 4));
        }
        return sb.Append('B').ToString();
    }

    // The four rows the 144 hotkeys fill; keys not given are left empty.
    public static IReadOnlyList<string> HotkeyRows (IReadOnlyList<int> keys)
    {
        if (keys.Count > MaxKeys) throw new ArgumentException($"The scale has at most {MaxKeys} hotkeys.", nameof(keys));
        return Enumerable.Range(0, KeyRows)
            .Select(row => HotkeyRow(row, Enumerable.Range(row * KeysPerRow, KeysPerRow)
                .Select(i => i < keys.Count ? keys[i] : 0).ToList()))
            .ToList();
    }

    // The hotkey callback command for a row.
    public static string HotkeyCallback (int row) => "!0K" + D(row, 2) + "A";

    // Sets the scale's clock: YYMMDDHHMM in shop-local time.
    public static string Clock (DateTime shopLocal) =>
        "!0P" + shopLocal.ToString("yyMMdd", CultureInfo.InvariantCulture)
        + shopLocal.ToString("HHmm", CultureInfo.InvariantCulture);

    public static string RecordRequest (int number)
    {
        if (number is < 1 or > MaxRecordNumber) throw new ArgumentOutOfRangeException(nameof(number), $"Records are numbered 1 to {MaxRecordNumber}.");
        return "!0J" + D(number, 4) + "A";
    }

    internal static string D (long value, int width)
    {
        if (value < 0) throw new ArgumentOutOfRangeException(nameof(value), "Numbers sent to the scale are not negative.");
        var text = value.ToString(CultureInfo.InvariantCulture);
        if (text.Length > width) throw new ArgumentOutOfRangeException(nameof(value), $"{value} does not fit in {width} digits.");
        return text.PadLeft(width, '0');
    }
}

// An item as the scale takes it. The EAN-13 field defaults to zeros and there are 18 advertisement fields.
public sealed record DahuaTmItem (int Plu, string Code, int Price, int WeighMode, IReadOnlyList<string> NameLines)
{
    public const int ByWeight = 0;
    public const int ByCount = 1;
    public const int FixedPrice = 2;

    public int ShelfLifeDays { get; init; }
    public string Ean13 { get; init; } = "0000000000000";
    public int Tare { get; init; }
    public int LabelNo { get; init; }
    public IReadOnlyList<int> Advertisements { get; init; } = new int[18];

    internal void Validate ()
    {
        if (Plu is < DahuaTm.MinPlu or > DahuaTm.MaxPlu) throw new ArgumentOutOfRangeException(nameof(Plu), $"PLU {Plu} is outside {DahuaTm.MinPlu}–{DahuaTm.MaxPlu}.");
        if (Code.Length != 7 || !Code.All(char.IsAsciiDigit)) throw new ArgumentException("The item code is 7 digits.", nameof(Code));
        if (Price is < 0 or > 999999) throw new ArgumentOutOfRangeException(nameof(Price), "The price is at most 6 digits.");
        if (WeighMode is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(WeighMode), "Weigh mode is 0 (weight), 1 (count) or 2 (fixed price).");
        if (ShelfLifeDays is < 0 or > 999 || Tare is < 0 or > 99999 || LabelNo is < 0 or > 99)
            throw new ArgumentOutOfRangeException(nameof(ShelfLifeDays), "Shelf life is 0–999 days, tare 5 digits, label 0–99.");
        if (Ean13.Length != 13 || !Ean13.All(char.IsAsciiDigit)) throw new ArgumentException("The EAN-13 field is 13 digits (zeros for none).", nameof(Ean13));
        if (Advertisements.Count != 18 || Advertisements.Any(a => a is < 0 or > 99)) throw new ArgumentException("There are 18 advertisement fields of 0–99.", nameof(Advertisements));
        if (NameLines.Count > 3 || NameLines.Any(l => l.Length > 25))
            throw new ArgumentException($"A name is at most {DahuaTm.NameLineCount} lines of {DahuaTm.NameCharsPerLine} characters.", nameof(NameLines));
    }
}
