namespace PriveLio.Printing;

using System.Text.RegularExpressions;

/// <summary>What the system says a printer is, as far as deciding whether to
/// offer it as a receipt printer is concerned.
///
/// Driver and port are matched as well as the name.</summary>
public sealed record PrinterInfo(string Name, string Driver, string Port, bool IsDefault, bool IsReceipt = false, int WidthMm = 0,
    bool Inferred = false, int JobsWaiting = 0)
{
    /// <summary>One line for the settings list: the name and what was read off it.</summary>
    public string Describe()
    {
        var tags = new List<string>();
        if (IsReceipt)
        {
            tags.Add("receipt printer");
        }

        if (WidthMm > 0)
        {
            tags.Add($"{WidthMm} mm");
        }

        if (IsDefault)
        {
            tags.Add("Windows default");
        }

        return tags.Count > 0 ? $"{Name} ({string.Join(", ", tags)})" : Name;
    }
}

/// <summary>Decides which installed printers are receipt printers, by name, driver and port.</summary>
public static partial class PrinterDetection
{
    [GeneratedRegex(@"\b(pos|receipt|thermal|tm-?[tu]\d+|tm-?m\d+|tsp\d+|xp-?\d+|rp-?\d+|zj-?\d+|gp-?\d+|bc-?\d+|black ?copper|xprinter|rongta|sewoo|bixolon|srp-?\d+|citizen|ct-?s\d+|star|hprt|sunmi|posiflex|epson tm|generic / text only)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ReceiptWords();

    [GeneratedRegex(@"(58\s*mm|\b58\b|-58|58[a-z]*\b|xp-?5\d|zj-?58|pos-?58)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Width58();

    [GeneratedRegex(@"(76\s*mm|\b76\b|tm-?u\d+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Width76();

    [GeneratedRegex(@"(80\s*mm|\b80\b|-80|pos-?80|tm-?t\d+|tm-?m\d+|tsp\d+|bc-?85|xp-?[8-9]\d|rp-?80|srp-?350)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Width80();

    // A general-purpose printer or virtual printer: the one thing that must
    // never be read as a receipt printer.
    [GeneratedRegex(@"(microsoft print to pdf|xps document|onenote|fax|send to|pdf|adobe|laserjet|deskjet|officejet|pixma|ecotank|l\d{3,4}\b|mfc|workforce)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex NotReceipt();

    public static PrinterInfo Classify(PrinterInfo p)
    {
        var haystack = $"{p.Name} {p.Driver} {p.Port}";
        if (NotReceipt().IsMatch(haystack))
        {
            return p with { IsReceipt = false, WidthMm = 0 };
        }

        var width = Width58().IsMatch(haystack) ? 58 : Width76().IsMatch(haystack) ? 76 : Width80().IsMatch(haystack) ? 80 : 0;
        return p with { IsReceipt = width > 0 || ReceiptWords().IsMatch(haystack), WidthMm = width };
    }

    /// <summary>Receipt printers first, then the Windows default, then by name,
    /// so the few that are actually receipt printers are not left in the middle
    /// of a long list.</summary>
    public static IReadOnlyList<PrinterInfo> Rank(IEnumerable<PrinterInfo> printers) => printers
        .OrderByDescending(p => p.IsReceipt)
        .ThenByDescending(p => p.IsDefault)
        .ThenBy(p => p.Name, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>The one receipt printer there is to choose, or null when there is
    /// none, or more than one.</summary>
    public static PrinterInfo? SingleReceiptPrinter(IEnumerable<PrinterInfo> printers)
        => printers.Where(p => p.IsReceipt).ToList() is [{ } printer] ? printer : null;
}
