namespace PriveLio.Contracts.V1;

/// <summary>Validation of the purchase, return and payment number patterns
/// (AGT-098). A business gives each of the three types its own pattern,
/// so one kind of document never looks like another;
/// the tokens are the same {branch} {yyyy} {yy} {mm} {seq} as BillNumberFormat,
/// but there is no {counter}: these documents are not made at a till.</summary>
public static class PurchaseNumberFormat
{
    /// <summary>The tokens a purchase, return or payment pattern may use.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> Parts { get; } =
    [
        "branch", "yyyy", "yy", "mm", "seq",
    ];

    /// <summary>Every problem, keyed by field name (purchasePattern, returnPattern,
    /// paymentPattern, digits, restart), in the API's own wording.</summary>
    public static System.Collections.Generic.Dictionary<string, string> Validate(
        string purchasePattern, string returnPattern, string paymentPattern,
        int digits, string restart, string branchCode)
    {
        var problems = new System.Collections.Generic.Dictionary<string, string>();

        if (digits is < 4 or > 8)
        {
            problems["digits"] = "Choose 4 to 8 digits for the running number.";
        }

        if (!BillNumberFormat.Restarts.Contains(restart ?? string.Empty))
        {
            problems["restart"] = "Choose never, every year or every month.";
        }

        var formatted = new System.Collections.Generic.List<(string field, string label, string shape)>();
        Span<(string field, string pattern, string label, string example)> kinds =
        [
            ("purchasePattern", purchasePattern, "purchase", "{branch}-P{seq}"),
            ("returnPattern", returnPattern, "return", "{branch}-PR{seq}"),
            ("paymentPattern", paymentPattern, "payment", "{branch}-PV{seq}"),
        ];

        foreach (var (field, pattern, label, example) in kinds)
        {
            var problem = Problem(pattern, label, example, digits, restart, branchCode, out var shape);
            if (problem is not null)
            {
                problems[field] = problem;
                continue;
            }

            if (formatted.Any(other => other.shape == shape))
            {
                var twin = formatted.First(other => other.shape == shape);
                problems[field] = "This is the " + twin.label
                    + "s' pattern too: give each kind of document its own letters (P, PR and PV unless you change "
                    + "them), so one never looks like another.";
                continue;
            }

            formatted.Add((field, label, shape));
        }

        return problems;
    }

    /// <summary>The pattern rebuilt from its parts, or null when it doesn't
    /// parse or uses a token outside Parts (a typo must not silently pass for
    /// literal text).</summary>
    public static string? Canonical(string pattern)
    {
        if (!BillNumberFormat.TryParse(pattern, out var parts, out _))
        {
            return null;
        }

        return parts.All(p => !p.IsToken || Parts.Contains(p.Token))
            ? string.Concat(parts.Select(p => p.Text))
            : null;
    }

    private static string? Problem(string? pattern, string what, string example,
        int digits, string restart, string branchCode, out string shape)
    {
        shape = null!;
        if (string.IsNullOrWhiteSpace(pattern))
        {
            return "Enter the " + what + " number's pattern, e.g. " + example + ".";
        }

        if (pattern.Trim().Length > 40)
        {
            return "Keep the pattern to 40 characters.";
        }

        if (!BillNumberFormat.TryParse(pattern, out var parts, out var whyNot))
        {
            // BillNumberFormat.TryParse speaks of bill numbers and {counter}.
            return whyNot
                .Replace("{counter}, ", string.Empty, System.StringComparison.Ordinal)
                .Replace(" {counter}", string.Empty, System.StringComparison.Ordinal)
                .Replace("bill number", "number", System.StringComparison.Ordinal);
        }

        var tokens = parts.Where(p => p.IsToken).Select(p => p.Token).ToList();
        if (tokens.Contains("counter"))
        {
            // No {counter}: AGT-098.
            return "{counter} is for bills: purchases, returns to suppliers and supplier payments "
                + "are not made at a till. Use {branch}, {yyyy}, {yy}, {mm} and {seq}.";
        }

        var seqCount = tokens.Count(t => t == "seq");
        var hasYear = tokens.Contains("yyyy") || tokens.Contains("yy");
        if (seqCount == 0)
        {
            return "Put {seq}, the running number, in the pattern.";
        }

        if (seqCount > 1)
        {
            return "Use {seq} only once.";
        }

        if (restart == "yearly" && !hasYear)
        {
            return "Starting again every year needs the year in the pattern ({yyyy} or {yy}), "
                + "or numbers would repeat.";
        }

        if (restart == "monthly" && (!hasYear || !tokens.Contains("mm")))
        {
            return "Starting again every month needs the year and the month in the pattern "
                + "({yyyy} or {yy}, and {mm}), or numbers would repeat.";
        }

        var width = digits is < 4 or > 8 ? 6 : digits;
        var total = parts.Sum(p => p.Token is not null
            ? p.Token == "branch" ? branchCode.Length
                : p.Token is "yyyy" ? 4
                : p.Token is "yy" or "mm" ? 2
                : width
            : p.Text.Length);
        if (total > 24)
        {
            // AGT-098: the lists and statements are sized to this.
            return "These numbers would be up to " + total + " characters long. Keep them to "
                + "24: lists and statements are sized for that.";
        }

        shape = string.Concat(parts.Select(p => p.Token == "branch" ? branchCode : p.Text));
        return null;
    }
}
