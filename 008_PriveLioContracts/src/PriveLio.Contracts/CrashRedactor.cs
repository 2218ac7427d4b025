using System.Text.RegularExpressions;

namespace PriveLio.Contracts;

/// <summary>
/// Removes customer details from a crash report before it leaves the shop
/// computer: message, stack trace, and the place where a store server step failed.
///
/// Two rules shape this. Every regular expression has a time limit, and when one runs out
/// the text is dropped rather than sent half-cleaned. And quoted text is not passed through
/// unless it is known to be safe: a type name, a bracketed placeholder, or one of the notices
/// SQLite writes about the <b>database and the queries</b>. Those carry a table and
/// column name and nothing typed at the till or in a report.
///
/// A report that lost its message is better than a report that exports somebody's
/// customer, and the customer is what this product is for.
/// <para>
/// Names that belong to the machine that runs the code, such as its own name, are passed in as
/// <c>known</c> and replaced wherever they stand as a whole word.
/// </para>
/// </summary>
public static partial class CrashRedactor
{
    /// <summary>How long the message of one report may be.</summary>
    public const int MaxMessage = 2_000;

    /// <summary>How long the stack trace of one report may be.</summary>
    public const int MaxTrace = 16_000;

    /// <summary>Where a store server step failed: one API path.</summary>
    public const int MaxWhere = 160;
    public const int MaxType = 200;
    public const int MaxShort = 120;

    static readonly TimeSpan Budget = TimeSpan.FromSeconds(1);

    [GeneratedRegex(@"[A-Za-z]:\\(?:[^\r\n\\:*?""<>|]*\\)*(?<file>[^\\\r\n:*?""<>|]+\.(?:cs|xaml))(?=:line \d+|\b)", RegexOptions.None, 1000)]
    private static partial Regex SourceFile();

    [GeneratedRegex(@"\bhttps?://[^\s'""<>]+", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex Url();

    [GeneratedRegex(@"^(?<scheme>https?://)[^/@\s]*@", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex UserInfo();

    [GeneratedRegex(@"(?:\b[A-Za-z]:\\|\\\\)[^\s'""<>|]*", RegexOptions.None, 1000)]
    private static partial Regex WindowsPath();
    [GeneratedRegex(@"[^\s'""<>|()\[\]]*\\[^\s'""<>|()\[\]]*", RegexOptions.None, 1000)]
    private static partial Regex Backslashed();

    [GeneratedRegex(@"\bBearer\s+[^\s""']+", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex BearerValue();
    [GeneratedRegex(@"(?<key>\b(?:password|passwd|pwd|secret|token|api[_-]?key|pin|pin[_-]?code|pairing[_ -]?code|recovery[_ -]?code|otp|authorization|cookie|x-privelio-device|device[_-]?token)\w*[""']?\s*[=:]\s*)(?:""[^""]*""|'[^']*'|[^\s,;&)]+)", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex SecretValue();

    [GeneratedRegex(@"\beyJ[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]{8,}\.[A-Za-z0-9_\-]*", RegexOptions.None, 1000)]
    private static partial Regex Jwt();
    [GeneratedRegex(@"\b[A-Z0-9]{5}-[A-Z0-9]{5}\b", RegexOptions.None, 1000)]
    private static partial Regex PairingCode();
    [GeneratedRegex(@"[A-Z0-9._%+\-]+@[A-Z0-9.\-]+\.[A-Z]{2,}", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex Email();
    [GeneratedRegex(@"\b\d{5}-?\d{7}-?\d\b", RegexOptions.None, 1000)]
    private static partial Regex Cnic();
    [GeneratedRegex(@"(?:\+92|\b0092|\b0)[\s\-]?3\d{2}[\s\-]?\d{7}\b|(?:\+92|\b0)\d{2,3}[\s\-]?\d{6,8}\b", RegexOptions.None, 1000)]
    private static partial Regex Phone();
    [GeneratedRegex(@"(?<![\w.:])\+?\d(?:[\d \-]{5,}\d)(?![\w.])", RegexOptions.None, 1000)]
    private static partial Regex LongNumber();
    [GeneratedRegex(@"(?<![\w.\-/\\])[A-Za-z0-9+/_\-]{24,}={0,2}(?![\w.\-])", RegexOptions.None, 1000)]
    private static partial Regex OpaqueToken();

    [GeneratedRegex(@"(?<key>\b(?:key|value|name|customer|supplier|consignor|party|phone|mobile|address|cnic|ntn|strn|email|user(?:name)?|staff|cashier|owner|title|search|query|q)\s*[:=]\s*)(?:""[^""]*""|'[^']*'|[^;\r\n)\]]+)", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex PersonalValue();
    [GeneratedRegex(@"(?<![\p{L}\p{N}])(?<open>['""‘“«])(?<body>(?:[^'""‘’“”«»\r\n]|(?<=[\p{L}\p{N}])['’](?=[\p{L}\p{N}])){1,400})(?<close>['""’”»])(?![\p{L}\p{N}])", RegexOptions.None, 1000)]
    private static partial Regex Quoted();

    [GeneratedRegex(@"^(?:(?:UNIQUE|NOT NULL|FOREIGN KEY|CHECK|PRIMARY KEY) constraint failed(?:: [\w.]+(?:, [\w.]+)*)?|no such (?:table|column|index): [\w.]+|database is locked|database table is locked|disk I/O error|database disk image is malformed|attempt to write a readonly database|unable to open database file|out of memory)$", RegexOptions.IgnoreCase, 1000)]
    private static partial Regex SqliteNotice();

    [GeneratedRegex(@"^(?=[^.]*\.)(?=.*(?:^|\.)[A-Z])[A-Za-z_][\w`]*(?:\.[A-Za-z_<][\w`<>,\[\]]*)+$", RegexOptions.None, 1000)]
    private static partial Regex Qualified();

    [GeneratedRegex(@"^[A-Za-z_][A-Za-z0-9_]{0,40}$", RegexOptions.None, 1000)]
    private static partial Regex Identifier();

    [GeneratedRegex(@"^(?:I?[A-Z][a-z0-9]+){2,}(?:`\d)?$", RegexOptions.None, 1000)]
    private static partial Regex Pascal();

    /// <summary>The message text of an error, up to <see cref="MaxMessage"/> characters.</summary>
    public static string Message(string? text, params string[] known) => Clean(text, MaxMessage, known);

    /// <summary>The stack trace, up to <see cref="MaxTrace"/> characters; keeps the start.</summary>
    public static string Trace(string? text, params string[] known) => Clean(text, MaxTrace, known);

    public static string? Short(string? text, int max = MaxShort)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var value = Clean(text, max);
        return value.Length == 0 ? null : value;
    }

    /// <summary>
    /// Removes customer details and cuts the text to <paramref name="max"/> characters. When a
    /// regular expression runs out of time, nothing of the text is kept.
    /// </summary>
    public static string Clean(string? text, int max, IEnumerable<string>? known = null)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;

        // No regular expression is given as many characters as were read: the work a match
        // can do grows with the length it is run on. A message is never kept that
        // long.
        var value = text.Length > max * 4 ? text[..(max * 4)] : text;
        try
        {
            foreach (var name in known?.Where(v => v is not null && v.Length >= 4)
                .Distinct(StringComparer.OrdinalIgnoreCase) ?? [])
            {
                // A whole name only: a letter or digit on either side means it is part of a
                // longer word, which is left alone.
                value = Regex.Replace(value, @"(?<![\p{L}\p{N}])" + Regex.Escape(name) + @"(?![\p{L}\p{N}])",
                    "[redacted]", RegexOptions.IgnoreCase, Budget);
            }

            value = SourceFile().Replace(value, "${file}");

            value = Url().Replace(value, m => StripQuery(m.Value));
            value = WindowsPath().Replace(value, "[path]");
            value = Backslashed().Replace(value, "[path]");
            value = BearerValue().Replace(value, "Bearer [token]");
            value = SecretValue().Replace(value, "${key}[redacted]");
            value = Jwt().Replace(value, "[token]");
            value = PairingCode().Replace(value, "[code]");
            value = Email().Replace(value, "[email]");
            value = Cnic().Replace(value, "[cnic]");
            value = Phone().Replace(value, "[phone]");
            value = LongNumber().Replace(value, "[number]");
            value = OpaqueToken().Replace(value, m =>
                m.Value.Any(char.IsAsciiDigit) && m.Value.Any(char.IsAsciiLetter) ? "[token]" : m.Value);
            value = PersonalValue().Replace(value, "${key}[text]");

            var protect = value;
            value = Quoted().Replace(value, m => KeepQuoted(m.Groups["body"].Value) || IsParameterName(protect, m)
                ? m.Value : m.Groups["open"].Value + "[text]" + m.Groups["close"].Value);
        }
        catch (RegexMatchTimeoutException)
        {
            // Better a report that says the detail could not be protected than one that carries it.
            return "(could not be redacted, so it was not kept)";
        }

        value = value.Trim();
        return value.Length <= max ? value : value[..max];
    }

    static bool KeepQuoted(string body)
    {
        var length = body.Length;
        return length > 0 && length <= MaxShort && (SqliteNotice().IsMatch(body) || Qualified().IsMatch(body) || Pascal().IsMatch(body) ||
            body.StartsWith('[') && body.EndsWith(']'));
    }

    // .NET ends the message of an argument error with "(Parameter 'name')".
    static bool IsParameterName(string input, Match m)
        => input.AsSpan(0, m.Index).EndsWith("(Parameter ", StringComparison.Ordinal) && Identifier().IsMatch(m.Groups["body"].Value);

    static string StripQuery(string url)
    {
        var cut = url.IndexOfAny(['?', '#']);
        var bare = cut < 0 ? url : url[..cut];
        bare = UserInfo().Replace(bare, "${scheme}");
        return cut < 0 ? bare : bare + "?[query]";
    }
}
