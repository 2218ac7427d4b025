using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PriveLio.Desktop.Controls;

// Named glyph lookup for the Bootstrap Icons font, read from the codepoint table
// embedded as a resource.
public static class BootstrapIcons
{
    static readonly Lazy<Dictionary<string, string>> Map = new(() =>
    {
        using Stream resource = typeof(BootstrapIcons).Assembly.GetManifestResourceStream("bootstrap-icons.json")
                              ?? throw new InvalidOperationException("bootstrap-icons.json is missing.");
        return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, int>>(resource)!
            .ToDictionary(kv => kv.Key, kv => char.ConvertFromUtf32(kv.Value));
    });

    // Unknown names return empty and draw nothing.
    public static string Glyph(string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return string.Empty;
        string bare = name.StartsWith("bi-", StringComparison.Ordinal) ? name[3..] : name;
        return Map.Value.TryGetValue(bare, out string? glyph) ? glyph : string.Empty;
    }
}

// A TextBlock that draws a Bootstrap Icons glyph by name. Foreground and
// FontSize work as usual; the line height follows the font size, and the icon
// collapses while its name is unknown.
public sealed class Icon : TextBlock
{
    static readonly FontFamily IconFont =
        new FontFamily(new Uri("pack://application:,,,/"), "./Assets/Fonts/#bootstrap-icons");

    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(Icon),
            new PropertyMetadata(null, (d, e) =>
            {
                var icon = (Icon)d;
                icon.Text = BootstrapIcons.Glyph(e.NewValue as string);
                icon.Visibility = icon.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            }));

    static Icon()
    {
        // Keep the line height equal to the font size.
        TextBlock.FontSizeProperty.OverrideMetadata(
            typeof(Icon),
            new FrameworkPropertyMetadata(SystemFonts.MessageFontSize,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.Inherits,
                (d, e) => ((Icon)d).LineHeight = (double)e.NewValue));
    }

    public Icon()
    {
        FontFamily = IconFont;
        LineHeight = FontSize;
        VerticalAlignment = VerticalAlignment.Center;
        TextAlignment = TextAlignment.Center;
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        Visibility = Visibility.Collapsed;
    }

    public string? Glyph
    {
        get => (string?)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }
}
