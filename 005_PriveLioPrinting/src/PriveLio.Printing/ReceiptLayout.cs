using PriveLio.Contracts.V1;

namespace PriveLio.Printing;

/// <summary>
/// How many columns the receipt has, from the settings stamped on the document.
/// </summary>
public static class ReceiptLayout
{
    public static readonly IReadOnlyList<int> PaperWidths = [80, 58, 76];

    // an override outside 24-64 is ignored and the paper width decides
    public static readonly IReadOnlyList<int> CharsPerLineChoices = [0, 32, 40, 42, 48];

    public static int Columns(int paperWidthMm, int charsPerLine) =>
        charsPerLine is >= 24 and <= 64 ? charsPerLine : paperWidthMm switch
        {
            58 => 32,
            76 => 40,
            _ => 48,
        };

    public static int Columns(ReceiptSettingsDto settings) =>
        Columns(settings.PaperWidthMm, settings.CharsPerLine);

    /// <summary>
    /// The feed after the last line plus the cut, as rows rather than newline
    /// characters inside one string. The cut is a text row in the receipt font,
    /// centred to the width of the lines above.
    /// </summary>
    public static IReadOnlyList<RenderedLine> WithPaperEnd(IReadOnlyList<RenderedLine> lines, ReceiptSettingsDto settings)
    {
        // the feed and the cut share the width of the lines above
        var cols = lines.FirstOrDefault(l => l.Columns > 0)?.Columns ?? Columns(settings);
        var all = lines.ToList();
        all.AddRange(Enumerable.Repeat(new RenderedLine("", Emphasis.None) { Columns = cols }, Math.Clamp(settings.FeedLines, 0, 10)));
        // the feed comes before the cut
        if (settings.AutoCut)
        {
            var left = (cols - 5) / 2;
            var cut = new string('.', left) + " cut " + new string('.', cols - 5 - left);
            all.Add(new RenderedLine(cut, Emphasis.None) { Start = cut, Columns = cols });
        }
        return all;
    }
}
