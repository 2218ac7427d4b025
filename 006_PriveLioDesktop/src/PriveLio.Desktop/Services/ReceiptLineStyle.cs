using System.Windows;
using System.Windows.Media;
using PriveLio.Printing;

namespace PriveLio.Desktop.Services;

/// <summary>
/// What a receipt line is set in: the mono face, its size, the width of one column, the
/// ink, and whether the line is for paper. <see cref="For"/> is the style for a given
/// font size; <see cref="Filling"/> is the printed style for a paper width.
/// </summary>
public sealed record ReceiptLineStyle(
    FontFamily Mono,
    double FontSize,
    double CharWidth,
    Brush Ink,
    bool Print)
{
    /// <summary>Vertical scale of tall lines, and of strong ones, on paper.</summary>
    public const double TallScale = 1.6;

    /// <summary>Vertical scale of tall lines on screen, and the size step of tall or
    /// strong Urdu runs.</summary>
    public const double LargeScale = 1.3;

    public static ReceiptLineStyle For(FontFamily mono, double fontSize, Brush ink, bool print) =>
        new(mono, fontSize, CharWidthOf(mono, fontSize), ink, print);

    /// <summary>
    /// The printed receipt's style for a paper width: the font size, rounded down to a
    /// tenth, at which one character of the face fills one column.
    /// </summary>
    public static ReceiptLineStyle Filling(FontFamily mono, double width, int columns, Brush ink)
    {
        var fontSize = Math.Floor(width / columns / (CharWidthOf(mono, Cell) / Cell) * 10) / 10;
        return new ReceiptLineStyle(mono, fontSize, width / columns, ink, Print: true);
    }

    /// <summary>The measurement size of <see cref="Filling"/> - every ratio is read off
    /// this, so only the quotient has to be right.</summary>
    private const double Cell = 100;

    private static double CharWidthOf(FontFamily mono, double fontSize) =>
        new FormattedText(new string('0', 10), System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, new Typeface(mono, FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
            fontSize, Brushes.Black, 1.0).WidthIncludingTrailingWhitespace / 10;
}
