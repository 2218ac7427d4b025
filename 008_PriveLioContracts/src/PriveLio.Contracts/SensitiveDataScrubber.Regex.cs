/*
 * Source-generated regexes used by the scrubber: two find quoted runs of 1 to 400 characters
 * between matching-style quote marks, and one finds a sensitive-looking key name with its value.
 */
using System.Text.RegularExpressions;

namespace PriveLio.Contracts;

internal static partial class ContractOnlyRegexes
{
    [GeneratedRegex(
        @"(?<![\p{L}\p{N}])(?<open>['""‘“«])(?<body>(?:[^'""‘’“”«»\r\n]|(?<=[\p{L}\p{N}])['’](?=[\p{L}\p{N}])){1,400})(?<close>['""’”»])(?![\p{L}\p{N}])",
        RegexOptions.None,
        matchTimeoutMilliseconds: 1000)]
    public static partial Regex StraightQuotedBlockRegex();

    /// <summary>
    /// The key group holds the name, separator and spaces so the caller can keep them; the value is
    /// a quoted string or text up to ;, ), ] or a line break.
    /// </summary>
    [GeneratedRegex(
        @"(?<key>\b(?:key|value|name|customer|supplier|consignor|party|phone|mobile|address|cnic|ntn|strn|email|user(?:name)?|staff|cashier|owner|title|search|query|q)\s*[:=]\s*)(?:""[^""]*""|'[^']*'|[^;\r\n)\]]+)",
        RegexOptions.IgnoreCase,
        matchTimeoutMilliseconds: 1000)]
    public static partial Regex KeyEqualsValueRegex();

    [GeneratedRegex(
        @"(?<![\p{L}\p{N}])(?<open>['\""‘“«])(?<body>(?:[^'\""‘’“”«»\r\n]|(?<=[\p{L}\p{N}])['’](?=[\p{L}\p{N}])){1,400})(?<close>['\""’”»])(?![\p{L}\p{N}])",
        RegexOptions.CultureInvariant,
        matchTimeoutMilliseconds: 1000)]
    public static partial Regex TypographicQuotedBlockRegex();
}
