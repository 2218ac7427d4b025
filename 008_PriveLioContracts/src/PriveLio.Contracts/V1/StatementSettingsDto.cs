/*
 * Holds the statement print settings as string codes with a version, and validates the free-text
 * footer note. FooterProblem first normalises the note through CleanFooter, then checks it against
 * length, line-count and character limits. It returns a message for the user, or null when the
 * note is acceptable. Options() copies the content fields into StatementOptions.
 */
namespace PriveLio.Contracts.V1;

using System.Text.Json.Serialization;

public sealed record StatementSettingsDto(string Detail, string Show, bool Items, string FooterNote, string Paper, int Version)
{
    public const string Lines = "lines";
    public const string Bills = "bills";
    public const string All = "all";
    public const string Unpaid = "unpaid";
    public const string A4 = "a4";
    public const string Receipt = "receipt";
    public const int FooterMax = 300;
    public const int FooterMaxLines = 6;

    public static StatementSettingsDto Default { get; } = new(Lines, All, false, null, A4, 0);

    public static IReadOnlyList<string> DetailChoices { get; } = [Lines, Bills];
    public static IReadOnlyList<string> ShowChoices { get; } = [All, Unpaid];
    public static IReadOnlyList<string> PaperChoices { get; } = [A4, Receipt];

    public StatementOptions Options() => new(Detail, Show, Items, FooterNote);

    
    public static string? CleanFooter(string? typed)
    {
        if (string.IsNullOrWhiteSpace(typed))
        {
            return null;
        }

        // Turns CRLF and lone CR into LF before splitting and trimming, so "a\r\n b \r" gives the
        // lines "a", "b", "".
        var lines = typed.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n').Select(l => l.Trim()).ToList();
        while (lines.Count > 0 && lines[0].Length == 0) { lines.RemoveAt(0); }
        // Blank lines are dropped only at the ends and kept in the middle, so the example becomes
        // "a\nb".
        while (lines.Count > 0 && lines[^1].Length == 0) { lines.RemoveAt(lines.Count - 1); }

        return lines.Count == 0 ? null : string.Join('\n', lines);
    }

    
    public static string? FooterProblem(string? typed)
    {
        var footer = CleanFooter(typed);
        if (footer is null)
        {
            return null;
        }

        // Only the first failed check is reported. The length count includes the '\n' separators,
        // and the allowed characters run from space to tilde.
        return footer.Length > FooterMax ? $"Keep the note to {FooterMax} characters."
            : footer.Split('\n').Length > FooterMaxLines ? $"Keep the note to {FooterMaxLines} lines."
            : footer.Any(c => c != '\n' && (c is < ' ' or > '~')) ? "Use English letters, digits, spaces and punctuation only: the note also prints on the receipt printer, which prints other characters as ?."
            : null;
    }
}
