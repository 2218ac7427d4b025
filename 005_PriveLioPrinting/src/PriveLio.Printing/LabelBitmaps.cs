using PriveLio.Contracts;
using PriveLio.Contracts.V1;

namespace PriveLio.Printing;

/// <summary>One packed monochrome image per printed element, by the backend that prints it</summary>
public static class LabelBitmaps
{
    /// <summary>The margin kept clear on every side</summary>
    public const decimal MarginMm = 3m;

    /// <summary>Luma below which a dot is inked, for right-to-left text and for Latin text</summary>
    public const int UrduThreshold = 176, LatinThreshold = 150;

    /// <summary>
    ///     A text element as dots: rendered as a one-element label, then packed in the element's
    ///     rotation.
    /// </summary>
    public static MonochromeImage Text(string words, LabelElementDto e, int dpi, int widthDots, int heightDots,
        int padDots = 0)
    {
        var (alongMm, acrossMm) = e.Sideways ? (e.HeightMm, e.WidthMm) : (e.WidthMm, e.HeightMm);
        var (alongDots, acrossDots) = e.Sideways
            ? (heightDots + 2 * padDots, widthDots + 2 * padDots)
            : (widthDots + 2 * padDots, heightDots + 2 * padDots);
        var padMm = padDots * 25.4m / dpi;
        var picture = Pdf.LabelPreview(new LabelLayoutDto("bitmap", "bitmap", "roll",
            alongMm + 2 * (decimal)padMm, acrossMm + 2 * (decimal)padMm, 1, 1, 0, 0, true, false, true, true, "auto",
            new[] { new LabelElementDto("text", (decimal)padMm, (decimal)padMm, alongMm, acrossMm, e.FontPt, e.Bold, e.Align, 0, words) }),
            LabelDesign.Sample(), null, dpi);
        var (photo, secured) = (Png.Decode(picture), LabelDesign.HasRightToLeft(words));
        var threshold = secured ? UrduThreshold : LatinThreshold;
        return e.Rotation switch
        {
            90  => MonochromeImage.Pack(acrossDots, alongDots, (x, y) => Test(y, acrossDots - 1 - x)),
            180 => MonochromeImage.Pack(alongDots, acrossDots, (x, y) => Test(alongDots - 1 - x, acrossDots - 1 - y)),
            270 => MonochromeImage.Pack(acrossDots, alongDots, (x, y) => Test(alongDots - 1 - y, x)),
            _   => MonochromeImage.Pack(alongDots, acrossDots, (x, y) => Test(x, y))
        };

        bool Test(int x, int y) => x < photo.Width && y < photo.Height && photo.Luma(x, y) < threshold;
    }
}
