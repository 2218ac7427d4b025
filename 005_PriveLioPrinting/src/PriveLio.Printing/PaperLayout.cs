using Ic = System.Globalization.CharUnicodeInfo;
using Uc = System.Globalization.UnicodeCategory;

namespace PriveLio.Printing;

/// <summary>What the renderer knows about the paper it prints to.</summary>
///   <param name="Name">The OS printer queue name.</param>
///   <param name="Width">The roll width.</param>
///   <param name="Columns">How many normal-size characters fit on the line.</param>
///   <param name="HasCutter">The printer can cut the paper.</param>
///   <param name="HasDrawer">The printer can kick a cash drawer.</param>
public sealed record PrinterProfile(
    string Name,
    PaperWidth Width,
    int Columns,
    bool HasCutter,
    bool HasDrawer,
    int FeedLinesBeforeCut = 4,
    int LeftMarginDots = 0,
    int RightMarginDots = 0)
{
    /// <summary>Most a receipt margin may be, so the text block never meets the paper edge.</summary>
    public static readonly decimal MaxMarginMm = 15m;

    /// <summary>Printed paper width per mm of paper (203 dpi).</summary>
    public const int DotsPerMm = 8;

    /// <summary>Printed width of one normal-size character, in dots.</summary>
    public const int CharDots = 12;

    /// <summary>Narrowest block the text renderer produces (24 columns); below this the text becomes unreadable.</summary>
    public const int MinColumns = 24;

    /// <summary>The paper's printed width in dots, before any margin is taken off.</summary>
    public static int PaperDots(PaperWidth width) =>
        width == PaperWidth.Mm80 ? 576 : 384;

    /// <summary>A 58 mm printer with no cutter and no drawer.</summary>
    /// <param name="name">The OS printer queue name.</param>
    /// <returns>The 58 mm default profile.</returns>
    public static PrinterProfile Default58(string name) => new PrinterProfile(name, PaperWidth.Mm58, 32, false, false, FeedLinesBeforeCut: 4);

    /// <summary>An 80 mm printer with a cutter and a drawer.</summary>
    /// <param name="name">The OS printer queue name.</param>
    /// <returns>The 80 mm default profile.</returns>
    public static PrinterProfile Default80(string name) => new PrinterProfile(name, PaperWidth.Mm80, 48, true, true, FeedLinesBeforeCut: 4);

    /// <summary>Builds the printer profile from the configured receipt settings.</summary>
    /// <param name="settings">The configured receipt settings (paper width, auto-cut, drawer, feed).</param>
    /// <param name="name">The OS printer queue name.</param>
    /// <returns>The printer profile matching the configured paper width and options.</returns>
    public static PrinterProfile For(PriveLio.Contracts.V1.ReceiptSettingsDto settings, string name) =>
        new(name,
            settings.PaperWidthMm switch { 58 => PaperWidth.Mm58, 76 => PaperWidth.Mm76, _ => PaperWidth.Mm80 },
            ReceiptLayout.Columns(settings.PaperWidthMm, settings.CharsPerLine),
            settings.AutoCut,
            settings.OpenDrawer,
            Math.Clamp(settings.FeedLines, 0, 10));

    /// <summary>
    /// The same, with the margins between the paper edge and the text block, which take columns off the layout.
    /// </summary>
    public static PrinterProfile For(PriveLio.Contracts.V1.ReceiptSettingsDto settings, string name, decimal leftMarginMm, decimal rightMarginMm)
    {
        var profile = For(settings, name);
        int left = MarginDots(leftMarginMm), right = MarginDots(rightMarginMm);
        if (left == 0 && right == 0) return profile;

        // Dots left for the text, and the 12-dot columns they hold. The margins only ever take columns OFF the layout: a
        // line already laid out for them would reach the margin and the margin would cut it.
        int text = PaperDots(profile.Width) - left - right;
        return profile with { LeftMarginDots = left, RightMarginDots = right, Columns = Math.Max(MinColumns, Math.Min(profile.Columns, text / CharDots)) };
    }

    /// <summary>
    /// Converts a margin in mm, clamped to 0..<see cref="MaxMarginMm"/>, to whole dots.
    /// </summary>
    public static int MarginDots(decimal mm) =>
        (int)Math.Round(Math.Clamp(mm, 0m, MaxMarginMm) * DotsPerMm, MidpointRounding.AwayFromZero);
}

/// <summary>One printed line, exactly as a renderer will draw it.</summary>
/// <param name="Graphic">A logo, QR code or bar code to draw instead of the line's text, or <c>null</c> for an ordinary line.</param>
public sealed record RenderedLine(string Text, Emphasis Emphasis, ReceiptGraphic? Graphic = null)
{
    /// <summary>How the line's text is aligned.</summary>
    public LineAlign Align { get; init; } = LineAlign.Start;

    /// <summary>The left column of a <see cref="LineAlign.Pair"/> line, else its whole text.</summary>
    public string Start { get; init; } = "";

    /// <summary>The right column of a <see cref="LineAlign.Pair"/> line.</summary>
    public string End { get; init; } = "";

    /// <summary>The line's indent in columns.</summary>
    public int Indent { get; init; } = 0;

    /// <summary>Whether the document is right-to-left. Carried on the line rather than read from its text.</summary>
    public bool Rtl { get; init; } = false;

    /// <summary>Whether the line prints in large text.</summary>
    public bool Tall { get; init; } = false;

    /// <summary>The number of normal-size columns across this printer's line.</summary>
    public int Columns { get; init; }

    /// <summary>
    /// Whether the line's text must be handed to the printer in parts: a text line of a right-to-left document, or one
    /// that holds right-to-left text.
    /// </summary>
    public bool InParts => Graphic is null && Align != LineAlign.Rule && (Rtl || ReceiptText.HasRightToLeft(Text));

    /// <summary>
    /// A key for how the line forms around its text: alignment, indent, direction, size, emphasis, graphic and its two
    /// columns. Two lines whose text is the same may print differently.
    /// </summary>
    public string Shape =>
        $"{Align.ToString().ToLowerInvariant()}{(Indent > 0 ? Indent.ToString(System.Globalization.CultureInfo.InvariantCulture) : "")}" +
        $"{(Rtl ? "r" : "")}{(Tall ? "t" : "")}{Emphasis switch { Emphasis.Bold => "b", Emphasis.Large => "B", _ => "" }}{(Graphic is null ? "" : "g")}|{Start}|{End}";
}

/// <summary>
/// Lays a <see cref="ReceiptDocument"/> out on a roll of a given column count by wrapping and right-aligning -- the
/// <b>text</b> renderer. No OS dependency, so the layout is unit-testable.
/// </summary>
public static class TextReceiptRenderer
{
    /// <summary>Lays the document into printed lines, wrapping and right-aligning on a roll of <paramref name="columns"/> width.</summary>
    /// <param name="doc">The receipt document.</param>
    /// <param name="columns">Characters that fit on the line.</param>
    /// <returns>The printed lines in order.</returns>
    public static IReadOnlyList<RenderedLine> Render(ReceiptDocument doc, int columns)
    {
        if (columns < 24)
            throw new ArgumentOutOfRangeException(nameof(columns), "A receipt needs at least 24 columns.");

        var lines = new List<RenderedLine>();
        bool rtl = doc.RightToLeft, tall = doc.LargeText;

        // Builds a text line with the document's direction, text size and the roll width.
        RenderedLine Line(string text, Emphasis emphasis, LineAlign align, string start, string end = "", int indent = 0) =>
            new(text, emphasis)
            {
                Align = align, Start = start, End = end, Indent = indent, Rtl = rtl, Tall = tall, Columns = columns
            };

        RenderedLine Plain(string t) => Line(t, Emphasis.Bold, LineAlign.Start, t);

        foreach (var row in doc.Rows)
        {
            switch (row.Kind)
            {
                case RowKind.Center:
                    foreach (var t in Wrap(row.Left, columns))
                    {
                        int pad = (columns - Width(t)) / 2;
                        lines.Add(Line(new string(' ', pad) + t, row.Emphasis, LineAlign.Center, t));
                    }
                    break;

                case RowKind.Pair:
                    AddPair(lines, Line, row.Left, row.Right, columns, row.Emphasis);
                    break;

                case RowKind.Text:
                    lines.AddRange(Wrap(row.Left, columns).Select(t => Line(t, row.Emphasis, LineAlign.Start, t)));
                    break;

                case RowKind.Rule:
                    lines.Add(new RenderedLine(new string('-', columns), Emphasis.None) { Align = LineAlign.Rule, Rtl = rtl, Columns = columns });
                    break;

                case RowKind.Item:
                    if (row.Left.Length > 0)
                        lines.AddRange(Wrap(row.Left, columns).Select(Plain));
                    AddPair(lines, Line, row.Detail, row.Right, columns, Emphasis.None, indent: 2);
                    break;

                case RowKind.Feed:
                    lines.Add(new RenderedLine(string.Empty, Emphasis.None) { Rtl = rtl, Columns = columns });
                    break;

                case RowKind.Barcode or RowKind.Qr or RowKind.Logo:
                    // A bar code or QR code takes its value from the row, a logo the document's bitmap. The line's text is
                    // the graphic's centred placeholder, so an output that drops the graphic still shows something.
                    var kind = row.Kind == RowKind.Logo ? GraphicKind.Logo : row.Kind == RowKind.Qr ? GraphicKind.Qr : GraphicKind.Barcode;
                    var graphic = new ReceiptGraphic(kind, kind == GraphicKind.Logo ? string.Empty : row.Left, kind == GraphicKind.Logo ? doc.Logo : null);
                    lines.Add(new RenderedLine(new string(' ', (columns - graphic.Placeholder.Length) / 2) + graphic.Placeholder, Emphasis.None, graphic)
                    {
                        Align = LineAlign.Center, Start = graphic.Placeholder, Rtl = rtl, Columns = columns
                    });
                    break;
            }
        }

        return lines;
    }

    /// <summary>
    /// The receipt as plain text, one line per rendered line.
    /// </summary>
    public static string ToPlainText(IReadOnlyList<RenderedLine> lines) =>
        string.Join('\n', lines.Select(l => l.Text));

    private static void AddPair(List<RenderedLine> lines, Func<string, Emphasis, LineAlign, string, string, int, RenderedLine> line,
        string left, string right, int columns, Emphasis emphasis, int indent = 0)
    {
        string prefix = new(' ', indent);
        int gutter = columns - Width(right) - 1 - indent;

        if (right.Length == 0)
        {
            lines.AddRange(Wrap(left, columns - indent).Select(t => line(prefix + t, emphasis, LineAlign.Start, t, string.Empty, indent)));
            return;
        }

        // Left and right on a narrow roll would collide; let the columns have the whole line each.
        if (Width(left) <= gutter)
            lines.Add(line(prefix + left + new string(' ', columns - indent - Width(left) - Width(right)) + right, emphasis, LineAlign.Pair, left, right, indent));
        else
        {
            lines.AddRange(Wrap(left, columns - indent).Select(t => line(prefix + t, emphasis, LineAlign.Start, t, string.Empty, indent)));
            lines.Add(line(new string(' ', Math.Max(0, columns - Width(right))) + right, emphasis, LineAlign.End, string.Empty, right, 0));
        }
    }

    /// <summary>Greedy word wrap.</summary>
    public static IEnumerable<string> Wrap(string text, int width)
    {
        if (string.IsNullOrEmpty(text)) { yield return string.Empty; yield break; }

        var line = new System.Text.StringBuilder();
        foreach (string word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            string w = word;
            while (Width(w) > width)                                 // longer than the paper: hard break it
            {
                if (line.Length > 0) { yield return line.ToString(); line.Clear(); }
                yield return w[..width];
                w = w[width..];
            }

            if (line.Length > 0 && line.Length + 1 + w.Length > width)
            {
                yield return line.ToString();
                line.Clear();
            }
            if (line.Length > 0) line.Append(' ');
            line.Append(w);
        }
        if (line.Length > 0) yield return line.ToString();
    }

    /// <summary>
    /// Printed width of a string: each character counts once, except combining marks and format characters (such as
    /// joiners), which take no column.
    /// </summary>
    public static int Width(string s) =>
        s.Count(c => Ic.GetUnicodeCategory(c) is not (Uc.NonSpacingMark or Uc.Format));
}
