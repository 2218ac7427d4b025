using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace PriveLio.Desktop.Services;

/// <summary>
/// The two fonts a receipt is set in, and nothing else.
/// </summary>
public static class ReceiptFonts
{
    /// <summary>The mono face, with fallbacks for machines that lack the first ones.</summary>
    public static FontFamily Mono { get; } = new("Cascadia Mono, Consolas, Courier New");

    /// <summary>
    /// Noto Nastaliq Urdu, read from the font file the app ships with rather than looked
    /// up among the fonts installed on the machine.
    /// </summary>
    public static FontFamily Urdu { get; } = LoadUrdu();

    private static FontFamily LoadUrdu()
    {
        _ = Application.Current;   // a font pack is resolved against the WPF application
        return new FontFamily(
            new Uri($"pack://application:,,,/{typeof(ReceiptFonts).Assembly.GetName().Name};component/Assets/Fonts/"),
            "./#Noto Nastaliq Urdu");
    }

    /// <summary>True when the face actually maps the Urdu letter bari ye. A face that loaded
    /// but cannot is the same answer as no font at all.</summary>
    public static bool UrduIsBundled =>
        Urdu.GetTypefaces().Any(t => t.TryGetGlyphTypeface(out var g) && g.CharacterToGlyphMap.ContainsKey('\u06D2'));

    public static XmlLanguage UrduLanguage { get; } = XmlLanguage.GetLanguage("ur-PK");

    /// <summary>How much larger Urdu runs are drawn than the mono text beside them.</summary>
    public const double UrduScale = 1.4;

    /// <summary>
    /// Room left at the start and the end of an Urdu run, as a multiple of its font size.
    /// Padded right and left, which widens the run by twice this.
    /// </summary>
    public const double UrduSideRoom = 0.4;

    /// <summary>Line height of Urdu runs, as a multiple of their font size.</summary>
    public const double UrduLineHeight = 2.0;
}
