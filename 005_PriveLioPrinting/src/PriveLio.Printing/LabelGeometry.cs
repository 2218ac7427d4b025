namespace PriveLio.Printing;

using PriveLio.Contracts.V1;

/// <summary>
/// The geometry of the barcode bars on a label.
///
/// A small label gives more of itself to the bars, with less padding around
/// them than a normal label.
///
/// Kept apart from <see cref="LabelPdfDocument"/>, which cannot be measured
/// without QuestPDF.
/// </summary>
public static class LabelGeometry
{
    /// <summary>Compact unless it is a sheet label big enough for the full layout.</summary>
    public static bool Compact(LabelLayoutDto layout)
        => !layout.IsSheet || layout.WidthMm < 60 || layout.HeightMm < 32;

    /// <summary>The padding the layout keeps around the bars: smaller on a
    /// compact label.</summary>
    public static (float TopMm, float BottomMm) Padding(LabelLayoutDto layout) => Compact(layout) ? (1.5f, 1.5f) : (4f, 2.5f);

    /// <summary>The width the bars are drawn to, in millimetres.</summary>
    public static float BarsWidthMm(LabelLayoutDto layout)
    {
        var (sides, _) = Padding(layout);
        return (float)layout.WidthMm - (2 * sides) - (Compact(layout) ? 1 : 2);
    }

    /// <summary>About a third of the label's height, rounded to half a
    /// millimetre and kept between 6 and 25 mm.</summary>
    public static float BarsHeightMm(LabelLayoutDto layout) => Math.Clamp(
        (float)Math.Round((double)layout.HeightMm * 0.35 * 2, MidpointRounding.AwayFromZero) / 2f,
        6f,
        25f);
}
