using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace PriveLio.Contracts.V1;

/// <summary>
/// One piece of a bill-number pattern. <see cref="Token"/> is set on a placeholder such as
/// <c>{counter}</c>; <see cref="Text"/> is what gets printed for it, or the literal text itself.
/// </summary>
public readonly record struct BillNumberPart(string? Token, string Text)
{
    /// <summary><see langword="true"/> when this part is a <c>{placeholder}</c>, not literal text.</summary>
    public bool IsToken => Token is not null;
}

/// <summary>
/// How PriveLio writes, checks and reads bill numbers.
///
/// A pattern is literal text and optional placeholders. <c>{counter}</c> writes the counter's code;
/// <c>{branch}</c> the branch's own code; <c>{yyyy}</c> the year; <c>{yy}</c> its last two
/// digits; <c>{mm}</c> the month and <c>{seq}</c> the running number. The default is the original
/// shape (<c>BR1-C1-S000123</c>).
/// </summary>
public static class BillNumberFormat
{
    public const string DefaultBillPattern = "{branch}-{counter}-S{seq}";
    public const string DefaultReturnPattern = "{branch}-{counter}-R{seq}";

    /// <summary>The zero padding for the running number.</summary>
    public const int DefaultDigits = 6;
    public const int MinDigits = 4;
    public const int MaxDigits = 8;

    /// <summary>
    /// The longest a number may be: the receipt's line and barcode, and FBR's invoice number, are
    /// sized for it.
    /// </summary>
    public const int MaxLength = 24;

    /// <summary>The longest a pattern may be written.</summary>
    public const int PatternMaxLength = 40;

    /// <summary>
    /// Room kept for the counter's code when a pattern is fitted to the longest number; a longer
    /// code among the counters widens it.
    /// </summary>
    public const int CounterCodeRoom = 3;

    public const string PerCounter = "counter";
    public const string AcrossShop = "shop";

    public const string Never = "never";
    public const string Yearly = "yearly";
    public const string Monthly = "monthly";

    public static IReadOnlyList<string> Scopes { get; } = [PerCounter, AcrossShop];
    public static IReadOnlyList<string> Restarts { get; } = [Never, Yearly, Monthly];

    /// <summary>The placeholders a pattern may use.</summary>
    public static IReadOnlyList<string> Parts { get; } = ["branch", PerCounter, "yyyy", "yy", "mm", "seq"];

    // The characters that are ordinary code, the placeholders aside: letters (the codes are
    // upper-cased first), digits, and - / _ between them.
    private const string Allowed = "letters, digits, - / _ and the parts {branch} {counter} {yyyy} {yy} {mm} {seq}";

    /// <summary>
    /// Splits a pattern into its literal text and placeholders, and says what is wrong with it when
    /// something is: an unclosed <c>{</c>, a part that does not exist, or a character that is not allowed.
    /// </summary>
    public static bool TryParse(string? pattern, out IReadOnlyList<BillNumberPart> parts, out string? error)
    {
        var built = new List<BillNumberPart>();
        parts = built;
        error = null;

        var text = (pattern ?? string.Empty).Trim();
        var literal = new StringBuilder();

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '{')
            {
                var close = text.IndexOf('}', i + 1);
                if (close < 0)
                {
                    error = "A { has no closing }. Use letters, digits, - / _ and the parts " +
                            "{branch} {counter} {yyyy} {yy} {mm} {seq}.";
                    return false;
                }

                var name = text[(i + 1)..close].Trim().ToLowerInvariant();
                if (!Parts.Contains(name))
                {
                    error = "{" + text[(i + 1)..close] + "} is not a part PriveLio knows: use " +
                            "{branch}, {counter}, {yyyy}, {yy}, {mm} or {seq}.";
                    return false;
                }

                if (literal.Length > 0)
                {
                    built.Add(new BillNumberPart(null, literal.ToString()));
                    literal.Clear();
                }

                built.Add(new BillNumberPart(name, "{" + name + "}"));
                i = close;
                continue;
            }

            if (char.IsAsciiLetterOrDigit(c) || c is '-' or '/' or '_')
            {
                literal.Append(char.ToUpperInvariant(c));
                continue;
            }

            error = c == '}'
                ? "A } has no opening {. Use letters, digits, - / _ and the parts " +
                  "{branch} {counter} {yyyy} {yy} {mm} {seq}."
                : $"\"{c}\" cannot be used in a bill number: use {Allowed}.";
            return false;
        }

        if (literal.Length > 0)
        {
            built.Add(new BillNumberPart(null, literal.ToString()));
        }

        return true;
    }

    /// <summary>The pattern written back out exactly as PriveLio reads it, or <see langword="null"/> when it has a problem.</summary>
    public static string? Canonical(string? pattern)
        => TryParse(pattern, out var parts, out _) ? string.Concat(parts.Select(static p => p.Text)) : null;

    /// <summary>
    /// Everything wrong with a bill and a return pattern together, keyed so the field it belongs to
    /// can be marked: <c>billPattern</c>, <c>returnPattern</c>, <c>digits</c>, <c>scope</c>,
    /// <c>restart</c>. Empty when all is well.
    ///
    /// The two may not share one shape, so a return's number never looks like a bill's. The longest
    /// of <paramref name="counterCodes"/> sets the room kept for <c>{counter}</c>.
    /// </summary>
    public static Dictionary<string, string> Validate(string? billPattern, string? returnPattern, int digits, string scope, string restart,
        string branchCode, IEnumerable<string> counterCodes)
    {
        var errors = new Dictionary<string, string>();
        if (digits is < MinDigits or > MaxDigits)
        {
            errors["digits"] = $"Choose {MinDigits} to {MaxDigits} digits for the running number.";
        }

        if (!Scopes.Contains(scope ?? string.Empty))
        {
            errors["scope"] = "Choose per counter or across the shop.";
        }

        if (!Restarts.Contains(restart ?? string.Empty))
        {
            errors["restart"] = "Choose never, every year or every month.";
        }

        var room = Math.Max(CounterCodeRoom, counterCodes.Select(static c => c.Length).DefaultIfEmpty().Max());
        var billParts = Check("billPattern", billPattern, "bill", branchCode, errors, scope, restart, room, digits);
        var returnParts = Check("returnPattern", returnPattern, "return", branchCode, errors, scope, restart, room, digits);

        if (billParts is not null && returnParts is not null && Shape(billParts, branchCode) == Shape(returnParts, branchCode))
        {
            errors["returnPattern"] = "Returns need a pattern of their own (bills have S and returns R " +
                                      "unless you change them), so a return never looks like a bill.";
        }

        return errors;
    }

    /// <summary>
    /// The number a pattern gives. <paramref name="counterCode"/> is ignored by a pattern without
    /// <c>{counter}</c>; a <see langword="null"/> one prints nothing there.
    /// </summary>
    public static string Format(string pattern, string branchCode, string? counterCode, DateOnly date, long seq,
        int digits)
    {
        if (!TryParse(pattern, out var parts, out var error))
        {
            throw new FormatException(error);
        }

        var sb = new StringBuilder();
        foreach (var part in parts)
        {
            sb.Append(part.Token switch
            {
                "branch" => branchCode,
                PerCounter => counterCode,
                "yyyy" => date.Year.ToString("0000", CultureInfo.InvariantCulture),
                "yy" => (date.Year % 100).ToString("00", CultureInfo.InvariantCulture),
                "mm" => date.Month.ToString("00", CultureInfo.InvariantCulture),
                "seq" => seq.ToString("D" + digits, CultureInfo.InvariantCulture),
                _ => part.Text,
            });
        }

        return sb.ToString();
    }

    /// <summary>
    /// What a number reads as under this pattern: its running number and, for a pattern that puts
    /// them there, the year and month it names. <paramref name="counterCode"/>
    /// <see langword="null"/> matches a number under any counter. <c>false</c> when the number
    /// cannot be this pattern's.
    /// </summary>
    public static bool TryRead(string pattern, string branchCode, string? counterCode, string number,
        out long seq, out int? year, out int? month)
    {
        seq = 0;
        year = null;
        month = null;
        if (string.IsNullOrWhiteSpace(number) || !TryParse(pattern, out var parts, out _))
        {
            return false;
        }

        var body = new StringBuilder("^");
        var index = 0;
        foreach (var part in parts)
        {
            body.Append(part.Token switch
            {
                "branch" => Regex.Escape(branchCode.ToUpperInvariant()),
                PerCounter => counterCode is null ? "[A-Z0-9]+" : Regex.Escape(counterCode.ToUpperInvariant()),
                "yyyy" => $"(?<y4_{index}>[0-9]{{4}})",
                "yy" => $"(?<y2_{index}>[0-9]{{2}})",
                "mm" => $"(?<m_{index}>[0-9]{{2}})",
                "seq" => "(?<seq>[0-9]{1,18})",
                _ => Regex.Escape(part.Text),
            });
            index++;
        }

        body.Append('$');
        var match = Regex.Match(number.Trim().ToUpperInvariant(), body.ToString(), RegexOptions.CultureInvariant);
        if (!match.Success || !long.TryParse(match.Groups["seq"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out seq))
        {
            return false;
        }

        foreach (Group group in match.Groups)
        {
            if (!group.Success || !int.TryParse(group.Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value))
            {
                continue;
            }

            if (group.Name.StartsWith("y4_", StringComparison.Ordinal))
            {
                year = value;
            }
            else if (group.Name.StartsWith("y2_", StringComparison.Ordinal))
            {
                year ??= 2000 + value;
            }
            else if (group.Name.StartsWith("m_", StringComparison.Ordinal))
            {
                month = value;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether a number's year and month fall in a <c>yyyy</c> or <c>yyyy-MM</c> period of
    /// <see cref="PeriodKey"/>'s making. A part the number does not name, or a key of neither shape,
    /// always fits.
    /// </summary>
    public static bool InPeriod(string periodKey, int? year, int? month)
    {
        if (PeriodStart(periodKey) is not { } period)
        {
            return true;
        }

        return (year is null || year == period.Year) && (periodKey.Length != 7 || month is null || month == period.Month);
    }

    /// <summary>
    /// Reads the running number from a number made of a fixed prefix followed only by digits, such as
    /// <c>BR1-C1-S000123</c> under the prefix <c>BR1-C1-S</c>.
    /// </summary>
    public static bool TryReadFixed(string prefix, string number, out long seq)
    {
        seq = 0;
        var text = number?.Trim() ?? string.Empty;
        if (prefix.Length == 0 || text.Length <= prefix.Length ||
            !text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var rest = text[prefix.Length..];
        return rest.Length <= 18 && rest.All(char.IsAsciiDigit)
               && long.TryParse(rest, NumberStyles.None, CultureInfo.InvariantCulture, out seq);
    }

    /// <summary>
    /// The text a pattern prints before and after its running number on this date, each side
    /// formatted alone. A pattern without <c>{seq}</c> is all before and nothing after.
    /// </summary>
    public static (string Before, string After) Around(string pattern, string branchCode, string? counterCode, DateOnly date)
    {
        if (!TryParse(pattern, out var parts, out var error))
        {
            throw new FormatException(error);
        }

        var list = parts.ToList();
        var at = list.FindIndex(static p => p.Token == "seq");

        static string Join(IEnumerable<BillNumberPart> ps) => string.Concat(ps.Select(static p => p.Text));
        var before = at < 0 ? parts : list.Take(at);
        var after = at < 0 ? Array.Empty<BillNumberPart>() : list.Skip(at + 1);

        return (Format(Join(before), branchCode, counterCode, date, 0, 1),
                Format(Join(after), branchCode, counterCode, date, 0, 1));
    }

    /// <summary>
    /// The period a date falls in under a restart: <c>yyyy</c> yearly, <c>yyyy-MM</c> monthly, empty
    /// when numbers never restart.
    /// </summary>
    public static string PeriodKey(string restart, DateOnly date) => restart switch
    {
        Yearly => date.Year.ToString("0000", CultureInfo.InvariantCulture),
        Monthly => $"{date.Year:0000}-{date.Month:00}",
        _ => string.Empty,
    };

    /// <summary>The first day of a period of <see cref="PeriodKey"/>'s making, or <see langword="null"/> for an empty key.</summary>
    public static DateOnly? PeriodStart(string periodKey) => periodKey.Length switch
    {
        4 => new DateOnly(int.Parse(periodKey, CultureInfo.InvariantCulture), 1, 1),
        7 => new DateOnly(int.Parse(periodKey[..4], CultureInfo.InvariantCulture),
            int.Parse(periodKey[5..], CultureInfo.InvariantCulture), 1),
        _ => null,
    };

    /// <summary>The day numbers next start again after a date, or <see langword="null"/> when they never do.</summary>
    public static DateOnly? NextRestart(string restart, DateOnly date) => restart switch
    {
        Yearly => new DateOnly(date.Year + 1, 1, 1),
        Monthly => new DateOnly(date.Year, date.Month, 1).AddMonths(1),
        _ => null,
    };

    /// <summary>How a restart reads in a sentence.</summary>
    public static string RestartText(string restart) => restart switch
    {
        Yearly => "every year",
        Monthly => "every month",
        _ => Never,
    };

    /// <summary>
    /// Checks one pattern and records what is wrong with it under <paramref name="key"/>; returns its
    /// parts when it is sound.
    /// </summary>
    private static IReadOnlyList<BillNumberPart>? Check(string key, string? pattern, string kind, string branchCode,
        Dictionary<string, string> errors, string scope, string restart, int room, int digits)
    {
        if (string.IsNullOrWhiteSpace(pattern))
        {
            errors[key] = $"Enter the {kind} number's pattern, e.g. {(kind == "bill" ? DefaultBillPattern : DefaultReturnPattern)}.";
            return null;
        }

        if (pattern.Trim().Length > PatternMaxLength)
        {
            errors[key] = $"Keep the pattern to {PatternMaxLength} characters.";
            return null;
        }

        if (!TryParse(pattern, out var parts, out var error))
        {
            errors[key] = error!;
            return null;
        }

        var tokens = parts.Where(static p => p.IsToken).Select(static p => p.Token!).ToList();
        var sequenceCount = tokens.Count(static t => t == "seq");
        var datedAcrossYears = tokens.Contains("yyyy") || tokens.Contains("yy");

        string? issue = null;
        if (sequenceCount == 0)
        {
            issue = "Put {seq}, the running number, in the pattern.";
        }
        else if (sequenceCount > 1)
        {
            issue = "Use {seq} only once.";
        }
        else if (scope == PerCounter && !tokens.Contains(PerCounter))
        {
            issue = "Numbered per counter, the pattern needs {counter}: without it two counters would print " +
                    "the same number. Add {counter}, or number across the shop.";
        }
        else if (CounterRunsIntoDigits(parts))
        {
            issue = "Put a letter, -, / or _ right after {counter}: a digit after it could read as another " +
                    "counter's code (C1 then 1 looks like C11).";
        }
        else if (restart == Yearly && !datedAcrossYears)
        {
            issue = "Starting again every year needs the year in the pattern ({yyyy} or {yy}), or numbers " +
                    "would repeat.";
        }
        else if (restart == Monthly && (!datedAcrossYears || !tokens.Contains("mm")))
        {
            issue = "Starting again every month needs the year and the month in the pattern " +
                    "({yyyy} or {yy}, and {mm}), or numbers would repeat.";
        }
        else if (!parts[^1].IsToken && parts[^1].Text.EndsWith("-V", StringComparison.Ordinal))
        {
            issue = "A number may not end in -V: FBR POS reports a bill voided the same day as its number " +
                    "followed by -V.";
        }
        else if (Length(parts, branchCode, room, digits is >= MinDigits and <= MaxDigits ? digits : DefaultDigits)
                 is var width && width > MaxLength)
        {
            issue = $"These numbers would be up to {width} characters long. Keep them to {MaxLength}: the " +
                    "receipt's line and barcode, and FBR's invoice number, are sized for that.";
        }

        if (issue is not null)
        {
            errors[key] = issue;
            return null;
        }

        return parts;
    }

    // A digit or a numeric part right after {counter} could make one counter's number read as
    // another's: C1 followed by 1 looks like C11.
    private static bool CounterRunsIntoDigits(IReadOnlyList<BillNumberPart> parts)
    {
        for (var i = 0; i < parts.Count - 1; i++)
        {
            if (parts[i].Token != PerCounter)
            {
                continue;
            }

            var next = parts[i + 1];
            if (next.Token is "seq" or "yyyy" or "yy" or "mm" ||
                (!next.IsToken && char.IsAsciiDigit(next.Text[0])))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The width a pattern reaches given a counter code this wide and a running number this many
    /// places.
    /// </summary>
    private static int Length(IReadOnlyList<BillNumberPart> parts, string branchCode, int counterRoom, int digits)
        => parts.Sum(p => p.Token switch
        {
            null => p.Text.Length,
            "branch" => branchCode.Length,
            PerCounter => counterRoom,
            "yyyy" => 4,
            "yy" or "mm" => 2,
            _ => digits,
        });

    /// <summary>
    /// A pattern with the branch's code written in place of <c>{branch}</c>, so two patterns can be
    /// compared for the numbers they print.
    /// </summary>
    private static string Shape(IReadOnlyList<BillNumberPart> parts, string branchCode)
        => string.Concat(parts.Select(p => p.Token == "branch" ? branchCode : p.Text));
}
