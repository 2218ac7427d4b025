using System.Linq;
using System.Text;

namespace PriveLio.Printing;

/// <summary>
/// Keeps figures, codes and Latin runs inside Urdu text in their reading order
/// with invisible Unicode isolation controls (LRI, RLI, PDI), for documents
/// whose text is laid out as flowing lines.
/// </summary>
public static class DocumentBidi
{
    public const char Lri = '\u2066';
    public const char Rli = '\u2067';
    public const char Pdi = '\u2069';

    /// <summary>
    /// Wraps each run of non-Arabic text (figures, money, codes, Latin words)
    /// in LRI/PDI, leaving Arabic letters and the <c>·</c> separator as they
    /// are. Separators and unmatched brackets at a run's edges stay outside
    /// the isolation; a run with no letter or digit is copied unchanged. A
    /// text that already holds an isolation control is returned untouched.
    /// </summary>
    public static string Isolate(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text ?? string.Empty;
        }

        if (HasControls(text))
        {
            return text;
        }

        var sb = new StringBuilder(text.Length + 8);
        var i = 0;
        while (i < text.Length)
        {
            // Arabic letters and the '·' separator are copied as they are.
            if (ReceiptText.IsRightToLeft(text[i]) || text[i] == '·')
            {
                sb.Append(text[i]);
                i++;
            }
            else
            {
                // Everything else up to the next Arabic letter or '·' is one run.
                var start = i;
                while (i < text.Length && !ReceiptText.IsRightToLeft(text[i]) && text[i] != '·')
                {
                    i++;
                }

                AppendRun(sb, text, start, i);
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Wraps each Urdu stretch of the text in RLI/PDI, with <see cref="Isolate"/>
    /// applied inside it. A text with no right-to-left letter, or one that
    /// already holds an isolation control, is returned untouched.
    /// </summary>
    public static string IsolateUrdu(string text)
    {
        if (string.IsNullOrEmpty(text) || !ReceiptText.HasRightToLeft(text) || HasControls(text))
        {
            return text ?? string.Empty;
        }

        var urdu = new StringBuilder(text.Length + 8);
        var copied = 0; // leftmost char not yet appended to urdu
        var at = 0;     // next char to inspect

        while (at < text.Length)
        {
            if (!ReceiptText.IsRightToLeft(text[at]))
            {
                at++;

                continue;
            }

            var floor = UrduStart(text, at, copied);
            var stop = UrduEnd(text, at);
            urdu.Append(text, copied, floor - copied)
                .Append(Rli).Append(Isolate(text[floor..stop])).Append(Pdi);
            copied = at = stop;
        }

        return urdu.Append(text, copied, text.Length - copied).ToString();
    }

    public static string Strip(string text) =>
        new(text.Where(c => c is not (>= '\u2066' and <= '\u2069')).ToArray());

    // Any of LRI, RLI, FSI or PDI already in the text.
    private static bool HasControls(string text) =>
        text.Any(c => c is >= '\u2066' and <= '\u2069');

    /// <summary>
    /// Where an Urdu stretch starts: a figure just before its first
    /// right-to-left letter (spaces between them skipped) belongs to it when
    /// the figure begins the text, follows a '(' or follows " / "; otherwise
    /// the stretch starts at the letter itself.
    /// </summary>
    private static int UrduStart(string s, int first, int floor)
    {
        var gap = first - 1;
        while (gap >= floor && s[gap] == ' ')
        {
            gap--;
        }

        var left = gap;
        while (left >= floor && IsNumberChar(s[left]))
        {
            left--;
        }

        if (left == gap || !s.AsSpan(left + 1, gap - left).ContainsAny("0123456789"))
        {
            return first;
        }

        var isItemHead = left < floor || s[left] == '(';
        var itemPrefixStart = left - 2;
        var isItemPrefix = left >= floor && itemPrefixStart >= 0 && s.AsSpan(itemPrefixStart, 3).SequenceEqual(" / ");

        return isItemHead || isItemPrefix ? left + 1 : first;
    }

    /// <summary>
    /// Where an Urdu stretch ends: it runs over right-to-left letters and
    /// anything that is not a Latin letter or a separator ('/', ';', '|', '·'),
    /// then backs off to its last right-to-left letter, digit, or a ')' that
    /// closes a balanced pair opened inside it.
    /// </summary>
    private static int UrduEnd(string s, int first)
    {
        var stop = first;
        while (stop < s.Length && (ReceiptText.IsRightToLeft(s[stop]) || !char.IsLetter(s[stop]) && s[stop] is not ('/' or ';' or '|' or '·')))
        {
            stop++;
        }

        for (; stop > first; stop--)
        {
            var c = s[stop - 1];
            if (ReceiptText.IsRightToLeft(c) || char.IsDigit(c) ||
                c == ')' && s.IndexOf('(', first, stop - first) >= 0 && Balanced(s, first, stop))
            {
                break;
            }
        }

        return stop;
    }

    // True when the parentheses in the range never close more than they have
    // opened and all of them are closed at its end.
    private static bool Balanced(string s, int from, int to)
    {
        var depth = 0;
        for (var i = from; i < to; i++)
        {
            depth += s[i] == '(' ? 1 : s[i] == ')' ? -1 : 0;
            if (depth < 0)
            {
                return false;
            }
        }

        return depth == 0;
    }

    // Digits and the characters that bind a figure into one group
    // ('Rs 1,500.00', '28-01-2026', '9:45', '+92', '15%', '@ 150').
    private static bool IsNumberChar(char c) => char.IsDigit(c) || c is ',' or '.' or ':' or '-' or '+' or '%' or '−' or '@';

    private static void AppendRun(StringBuilder sb, string s, int start, int end)
    {
        var a = start;
        var b = end;

        // Whitespace and separators at either end stay outside the isolation,
        // as does a '(' at the start or a ')' at the end without its partner
        // inside the run.
        while (true)
        {
            while (a < b && IsEdge(s[a]))
            {
                a++;
            }

            while (b > a && IsEdge(s[b - 1]))
            {
                b--;
            }

            if (a < b && s[a] == '(' && s.IndexOf(')', a, b - a) < 0)
            {
                a++;
                continue;
            }

            if (a < b && s[b - 1] == ')' && s.IndexOf('(', a, b - a) < 0)
            {
                b--;
                continue;
            }

            break;
        }

        var anyLetterOrDigit = false;
        for (var i = a; i < b && !anyLetterOrDigit; i++)
        {
            anyLetterOrDigit = char.IsLetterOrDigit(s[i]);
        }

        if (!anyLetterOrDigit)
        {
            // A run with no letter or digit is copied as it is.
            sb.Append(s, start, end - start);
            return;
        }

        sb.Append(s, start, a - start).Append(Lri).Append(s, a, b - a).Append(Pdi).Append(s, b, end - b);
    }

    // The whitespace and separators trimmed from a run's edges; '.' is not one.
    private static bool IsEdge(char c) => char.IsWhiteSpace(c) || c is ',' or '/' or ':' or ';' or '|' or '·' or '،' or '؛' or '–' or '—';
}
