using System.Globalization;
using System.Text;

namespace PriveLio.Printing;

/// <summary>
/// Linear barcodes as modules. <see cref="Linear"/> spells a code as the widths of its bars and spaces
/// (a digit a width, a bar first); <see cref="Bars"/> turns the widths into modules, true for a dark one.
/// </summary>
public static class Barcodes
{
    private static readonly string[] Code128Patterns =
    [
        "212222", "222122", "222221", "121223", "121322", "131222", "122213", "122312", "132212", "221213",
        "221312", "231212", "112232", "122132", "122231", "113222", "123122", "123221", "223211", "221132",
        "221231", "213212", "223112", "312131", "311222", "321122", "321221", "312212", "322112", "322211",
        "212123", "212321", "232121", "111323", "131123", "131321", "112313", "132113", "132311", "211313",
        "231113", "231311", "112133", "112331", "132131", "113123", "113321", "133121", "313121", "211331",
        "231131", "213113", "213311", "213131", "311123", "311321", "331121", "312113", "312311", "332111",
        "314111", "221411", "431111", "111224", "111422", "121124", "121421", "141122", "141221", "112214",
        "112412", "122114", "122411", "142112", "142211", "241211", "221114", "413111", "241112", "134111",
        "111242", "121142", "121241", "114212", "124112", "124211", "411212", "421112", "421211", "212141",
        "214121", "412121", "111143", "111341", "131141", "114113", "114311", "411113", "411311", "113141",
        "114131", "311141", "411131", "211412", "211214", "211232", "2331112",
    ];

    private const int StartB = 104, StartC = 105, CodeB = 100, CodeC = 99, Stop = 106;

    // EAN digits in their left odd-parity (L) form, as space-bar-space-bar widths; the right (R) form has the
    // same widths from a bar, the even-parity (G) form the same widths reversed.
    private static readonly string[] EanL = ["3211", "2221", "2122", "1411", "1132", "1231", "1114", "1312", "1213", "3112"];
    private static readonly string[] EanParity = ["LLLLLL", "LLGLGG", "LLGGLG", "LLGGGL", "LGLLGG", "LGGLLG", "LGGGLL", "LGLGLG", "LGLGGL", "LGGLGL"];

    private const string Code39Chars = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ-. $/+%*";
    private static readonly string[] Code39Patterns =
    [
        "nnnwwnwnn", "wnnwnnnnw", "nnwwnnnnw", "wnwwnnnnn", "nnnwwnnnw", "wnnwwnnnn", "nnwwwnnnn", "nnnwnnwnw", "wnnwnnwnn", "nnwwnnwnn",
        "wnnnnwnnw", "nnwnnwnnw", "wnwnnwnnn", "nnnnwwnnw", "wnnnwwnnn", "nnwnwwnnn", "nnnnnwwnw", "wnnnnwwnn", "nnwnnwwnn", "nnnnwwwnn",
        "wnnnnnnww", "nnwnnnnww", "wnwnnnnwn", "nnnnwnnww", "wnnnwnnwn", "nnwnwnnwn", "nnnnnnwww", "wnnnnnwwn", "nnwnnnwwn", "nnnnwnwwn",
        "wwnnnnnnw", "nwwnnnnnw", "wwwnnnnnn", "nwnnwnnnw", "wwnnwnnnn", "nwwnwnnnn", "nwnnnnwnw", "wwnnnnwnn", "nwwnnnwnn", "nwnwnwnnn",
        "nwnwnnnwn", "nwnnnwnwn", "nnnwnwnwn", "nwnnwnwnn",
    ];

    private static readonly string[] Interleaved = ["nnwwn", "wnnnw", "nwnnw", "wwnnn", "nnwnw", "wnwnn", "nwwnn", "nnnww", "wnnwn", "nwnwn"];

    /// <summary>Code 128 with its quiet zones (ten modules each side).</summary>
    public static bool[] Code128(string data) => Quiet(Bars(Linear(data, "code128")));

    /// <summary>EAN-13 (12 or 13 digits; the check digit is worked out) with its quiet zones.</summary>
    public static bool[] Ean13(string data) => Quiet(Bars(Linear(data, "ean13")));

    /// <summary>The bar and space widths of a code in a symbology: code128, ean13, ean8, upca, code39 or itf14.</summary>
    public static string Linear(string code, string symbology) => symbology switch
    {
        "ean13" => Ean(Digits(code, 12), 6),
        "ean8" => Ean(Digits(code, 7), 4),
        "upca" => Ean("0" + Digits(code, 11), 6),
        "code39" => Code39(code),
        "itf14" => Itf(Digits(code, 13)),
        _ => Code128Widths(code),
    };

    public static bool[] Bars(string linear)
    {
        var modules = new List<bool>(linear.Length * 2);
        for (var i = 0; i < linear.Length; i++)
            modules.AddRange(Enumerable.Repeat(i % 2 == 0, linear[i] - '0'));
        return modules.ToArray();
    }

    /// <summary>The modules as an SVG picture, a module wide a unit and <paramref name="height"/> units high.</summary>
    public static string Svg(bool[] modules, int height)
    {
        var svg = new StringBuilder().Append(CultureInfo.InvariantCulture,
            $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 {modules.Length} {height}\" preserveAspectRatio=\"none\"><path fill=\"#000\" d=\"");
        for (var x = 0; x < modules.Length; x++)
        {
            if (!modules[x] || (x > 0 && modules[x - 1])) continue;
            var run = 1;
            while (x + run < modules.Length && modules[x + run]) run++;
            svg.Append(CultureInfo.InvariantCulture, $"M{x} 0h{run}v{height}h-{run}z");
        }
        return svg.Append("\"/></svg>").ToString();
    }

    /// <summary>The GS1 check digit of a GTIN's digits without it.</summary>
    public static char GtinCheckDigit(ReadOnlySpan<char> body)
    {
        var sum = 0;
        for (var i = 0; i < body.Length; i++)
        {
            if (!char.IsAsciiDigit(body[i])) throw new ArgumentException("A GTIN is digits only.", nameof(body));
            sum += (body[body.Length - 1 - i] - '0') * (i % 2 == 0 ? 3 : 1);
        }
        return (char)('0' + (10 - sum % 10) % 10);
    }

    private static bool[] Quiet(bool[] bars) => [.. new bool[10], .. bars, .. new bool[10]];

    /// <summary>The first <paramref name="count"/> digits of a code, followed by their check digit.</summary>
    private static string Digits(string code, int count)
    {
        if (code.Length < count || code.Length > count + 1 || !code.All(char.IsAsciiDigit))
            throw new ArgumentException($"The code must be {count} or {count + 1} digits: '{code}'.", nameof(code));
        return code[..count] + GtinCheckDigit(code.AsSpan(0, count));
    }

    private static string Ean(string digits, int half)
    {
        var parity = half == 6 ? EanParity[digits[0] - '0'] : "LLLL";
        var left = half == 6 ? digits[1..7] : digits[..4];
        var right = half == 6 ? digits[7..] : digits[4..];
        var sb = new StringBuilder("111");
        for (var i = 0; i < half; i++)
        {
            var widths = EanL[left[i] - '0'];
            sb.Append(parity[i] == 'G' ? new string(widths.Reverse().ToArray()) : widths);
        }
        sb.Append("11111");
        foreach (var d in right) sb.Append(EanL[d - '0']);
        return sb.Append("111").ToString();
    }

    private static string Code39(string code)
    {
        if (code.Contains('*')) throw new ArgumentException("'*' starts and ends a Code 39 code: it cannot stand in one.", nameof(code));
        var sb = new StringBuilder();
        foreach (var c in "*" + code.ToUpperInvariant() + "*")
        {
            var at = Code39Chars.IndexOf(c);
            if (at < 0) throw new ArgumentException($"'{c}' cannot be written in Code 39.", nameof(code));
            if (sb.Length > 0) sb.Append('1');
            sb.Append(Code39Patterns[at].Replace('n', '1').Replace('w', '3'));
        }
        return sb.ToString();
    }

    private static string Itf(string digits)
    {
        var sb = new StringBuilder("1111");
        for (var i = 0; i < digits.Length; i += 2)
        {
            string bars = Interleaved[digits[i] - '0'], spaces = Interleaved[digits[i + 1] - '0'];
            for (var k = 0; k < 5; k++) sb.Append(bars[k] == 'w' ? '3' : '1').Append(spaces[k] == 'w' ? '3' : '1');
        }
        return sb.Append("311").ToString();
    }

    // Code set C for runs of four or more digits (in pairs), set B for the rest.
    private static string Code128Widths(string data)
    {
        if (data.Length == 0 || data.Any(c => c is < ' ' or > '~'))
            throw new ArgumentException($"Code 128 takes printable ASCII only: '{data}'.", nameof(data));
        var values = new List<int>();
        var set = 0;
        for (var i = 0; i < data.Length;)
        {
            var digits = 0;
            while (i + digits < data.Length && char.IsAsciiDigit(data[i + digits])) digits++;
            if (digits >= 4 || (set == CodeC && digits >= 2))
            {
                if (set != CodeC) values.Add(values.Count == 0 ? StartC : CodeC);
                set = CodeC;
                for (var end = i + digits / 2 * 2; i < end; i += 2) values.Add((data[i] - '0') * 10 + data[i + 1] - '0');
                continue;
            }
            if (set != CodeB) values.Add(values.Count == 0 ? StartB : CodeB);
            set = CodeB;
            values.Add(data[i++] - ' ');
        }
        var check = values[0];
        for (var i = 1; i < values.Count; i++) check += values[i] * i;
        values.Add(check % 103);
        values.Add(Stop);
        return string.Concat(values.Select(v => Code128Patterns[v]));
    }
}
