namespace PriveLio.Printing;

/// <summary>
/// Everything a label needs to know about the printer it is going to: its language,
/// its resolution, and the width and rotation of the roll in it. Built by the caller
/// so this library stays free of the settings service.
/// </summary>
public sealed record LabelPrinterSetup(
    /// <summary>The printer language — <see cref="LabelPrinterLanguages"/>.</summary>
    string Language,
    /// <summary>Printer resolution in dots per inch.</summary>
    int Dpi = 203,
    /// <summary><c>gap</c> (die-cut with a liner) or <c>continuous</c>.</summary>
    string Media = "gap",
    /// <summary>The gap between labels, used when <see cref="Media"/> is gap.</summary>
    decimal MediaGapMm = 2m,
    /// <summary>Burn density. Null leaves the printer's own setting alone.</summary>
    int? Darkness = null,
    /// <summary>Print speed. Null leaves the printer's own setting alone.</summary>
    int? Speed = null,
    /// <summary>The roll is loaded the other way up.</summary>
    bool UpsideDown = false,
    /// <summary>Usable label width in millimetres.</summary>
    decimal StockWidthMm = 0,
    /// <summary>Label height in millimetres.</summary>
    decimal StockHeightMm = 0)
{
    /// <summary>Printer dots it takes to span a millimetre of roll.</summary>
    public double DotsPerMm => Dpi / 25.4;

    /// <summary>Converts millimetres to printer dots, rounded to the nearest dot.</summary>
    public int Dots(decimal mm) => (int)Math.Round((double)mm * DotsPerMm, MidpointRounding.AwayFromZero);

    /// <summary>Converts a point size (72 per inch) to printer dots, at least one dot.</summary>
    public int PointDots(decimal pt) => Math.Max(1, (int)Math.Round((double)pt * Dpi / 72.0, MidpointRounding.AwayFromZero));

    /// <summary>Printer resolutions the app offers.</summary>
    public static IReadOnlyList<int> Resolutions { get; } = [203, 300];
}
