/*
 * Masks likely secrets in text before it is pasted. Text longer than 100,000 characters is cut and
 * marked first. Fixed-pattern rules then replace private keys, certificate requests, bearer
 * tokens, JWTs and prefixed API keys. Next, quoted text bodies are blanked, and finally values
 * after sensitive key names are blanked. The key pass runs last so it can see the markers left by
 * the quote passes.
 */
using System.Text.RegularExpressions;

namespace PriveLio.Contracts;

/// <summary>Best-effort clipboard scrub; does not replace full DLP.</summary>
public static class SensitiveDataScrubber
{
    private const int TimeoutRegex = 1000;

    /// <summary>Returns the same string when clean; otherwise a copy with common token patterns redacted.</summary>
    public static string Redact(string text)
    {
        // Null and empty input come back as they are, so a null argument returns null.
        if (string.IsNullOrEmpty(text))
            return text;

        var s = text;
        // Cutting happens before any regex runs, so every pattern scans at most 100,000 characters
        // plus the marker.
        if (s.Length > 100_000)
            s = s[..100_000] + "\n… (truncated for paste safety)";

        foreach (var (pattern, replacement, options, timeoutMs) in HighConfidenceRules)
        {
            s = Regex.Replace(s, pattern, replacement, options, TimeSpan.FromMilliseconds(timeoutMs));
        }

        // Quoted bodies only: avoids corrupting code that uses a lone apostrophe (e.g. don't)
        s = ContractOnlyRegexes.StraightQuotedBlockRegex().Replace(s, static m =>
        {
            // The original quote marks are kept, so "secret text" becomes "[REDACTED]".
            return $"{m.Groups["open"].Value}[REDACTED]{m.Groups["close"].Value}";
        });

        s = ContractOnlyRegexes.TypographicQuotedBlockRegex().Replace(s, static m =>
        {
            return $"{m.Groups["open"].Value}[REDACTED]{m.Groups["close"].Value}";
        });

        s = ContractOnlyRegexes.KeyEqualsValueRegex().Replace(s, static m =>
        {
            // The value is the match minus the key group's length. Quotes are stripped only for
            // the marker check: name='[REDACTED]' is left unchanged, while phone: 0300 becomes
            // phone: [REDACTED].
            var rawVal = m.Value[m.Groups["key"].Length..];
            string trimmed;
            if (rawVal.Length >= 2 && rawVal[0] == '"' && rawVal[^1] == '"')
                trimmed = rawVal[1..^1];
            else if (rawVal.Length >= 2 && rawVal[0] == '\'' && rawVal[^1] == '\'')
                trimmed = rawVal[1..^1];
            else
                trimmed = rawVal;
            if (trimmed.Contains("[REDACTED]", StringComparison.Ordinal))
                return m.Value;
            return $"{m.Groups["key"].Value}[REDACTED]";
        });

        return s;
    }

    /// <summary>
    /// Rules run in array order. The sk-proj- rule comes before the general sk- rule, whose
    /// (?!proj-) lookahead also keeps it off such keys. The last rule replaces any run of exactly
    /// 40 letters, digits, / or + that has no letter, digit or / before it.
    /// </summary>
    private static readonly (string Pattern, string Replacement, RegexOptions Options, int TimeoutMs)[] HighConfidenceRules =
    [
        // PEM private keys
        (
            @"-----BEGIN (?:RSA |EC |DSA |OPENSSH |ENCRYPTED )?PRIVATE KEY-----[\s\S]*?-----END (?:RSA |EC |DSA |OPENSSH |ENCRYPTED )?PRIVATE KEY-----",
            "[REDACTED_PRIVATE_KEY]",
            RegexOptions.CultureInvariant,
            TimeoutRegex),
        (
            @"-----BEGIN CERTIFICATE REQUEST-----[\s\S]*?-----END CERTIFICATE REQUEST-----",
            "[REDACTED_CSR]",
            RegexOptions.CultureInvariant,
            TimeoutRegex),
        (
            @"\bBearer\s+[A-Za-z0-9\-._~+/]+=*\b",
            "Bearer [REDACTED]",
            RegexOptions.CultureInvariant,
            TimeoutRegex),
        (
            @"(?<![A-Za-z0-9_-])eyJ[A-Za-z0-9_-]{10,}\.[A-Za-z0-9_-]+\.[A-Za-z0-9_-]+(?![A-Za-z0-9_-])",
            "[REDACTED_JWT]",
            RegexOptions.CultureInvariant,
            TimeoutRegex),
        (
            @"AKIA[0-9A-Z]{16}",
            "AKIA[REDACTED]",
            RegexOptions.None,
            TimeoutRegex),
        (
            @"sk_live_[0-9a-zA-Z]{24}",
            "sk_live_[REDACTED]",
            RegexOptions.None,
            TimeoutRegex),
        (
            @"sk-proj-[A-Za-z0-9_-]{40,}",
            "sk-proj-[REDACTED]",
            RegexOptions.None,
            TimeoutRegex),
        (
            @"sk-(?!proj-)[A-Za-z0-9]{32,}",
            "sk-[REDACTED]",
            RegexOptions.None,
            TimeoutRegex),
        (
            @"(?<![A-Za-z0-9/])[A-Za-z0-9/+]{40}(?=[^A-Za-z0-9/+]|\z)",
            "[REDACTED_AWS_SECRET_LIKE]",
            RegexOptions.None,
            TimeoutRegex)
    ];
}
