// Stand-in for QuestPDF, which is not served here: only the members PriveLio.Printing calls (Pdf.cs and
// ReportOutput.cs), laid out plainly and drawn with SkiaSharp: PDF through SKDocument, PNG through SKSurface,
// text shaped with HarfBuzz. Not QuestPDF's code and not its layout engine.
using SkiaSharp;

namespace QuestPDF
{
    public static class Settings
    {
        public static Infrastructure.LicenseType License { get; set; }

        /// <summary>Whether a font family not registered is looked for among the system's fonts.</summary>
        public static bool UseSystemFonts { get; set; } = true;
    }
}

namespace QuestPDF.Infrastructure
{
    public enum LicenseType { Community, Professional, Enterprise }

    public enum Unit { Point, Millimetre, Centimetre, Inch }

    public enum ImageFormat { Png }

    public sealed class ImageGenerationSettings
    {
        public ImageFormat ImageFormat { get; set; } = ImageFormat.Png;
        public int RasterDpi { get; set; } = 288;
    }

    /// <summary>A place in the layout that takes one element.</summary>
    public interface IContainer;

    public interface IDocument;

    public interface IDocumentContainer
    {
        void Page(Action<Fluent.PageDescriptor> handler);
    }

    /// <summary>A text style: what is not set is taken from the style under it.</summary>
    public sealed record TextStyle
    {
        internal string[]? Families { get; init; }
        internal float? Size { get; init; }
        internal string? Color { get; init; }
        internal int? Weight { get; init; }
        internal float? Spacing { get; init; }

        public static TextStyle Default { get; } = new();

        public TextStyle FontFamily(params string[] families) => this with { Families = families };
        public TextStyle FontSize(float size) => this with { Size = size };
        public TextStyle FontColor(string color) => this with { Color = color };
        public TextStyle SemiBold() => this with { Weight = 600 };
        public TextStyle LetterSpacing(float spacing) => this with { Spacing = spacing };

        internal TextStyle Over(TextStyle under) => new()
        {
            Families = Families ?? under.Families,
            Size = Size ?? under.Size,
            Color = Color ?? under.Color,
            Weight = Weight ?? under.Weight,
            Spacing = Spacing ?? under.Spacing,
        };
    }

    internal static class Units
    {
        public static float Points(this float value, Unit unit) => unit switch
        {
            Unit.Millimetre => value * 72f / 25.4f,
            Unit.Centimetre => value * 72f / 2.54f,
            Unit.Inch => value * 72f,
            _ => value,
        };
    }
}

namespace QuestPDF.Helpers
{
    public readonly record struct PageSize(float Width, float Height);

    public static class PageSizes
    {
        public static PageSize A4 => new(595.4f, 842f);
    }

    public static class PageSizeExtensions
    {
        public static PageSize Landscape(this PageSize size) => new(Math.Max(size.Width, size.Height), Math.Min(size.Width, size.Height));
    }
}

namespace QuestPDF.Drawing
{
    /// <summary>The fonts documents are drawn with: those registered, then (where allowed) the system's.</summary>
    public static class FontManager
    {
        private static readonly Dictionary<string, List<SKTypeface>> Families = new(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<(string, int), SKTypeface?> Found = [];
        private static readonly string[] StyleWords = [" Regular", " SemiBold", " Semibold", " Bold", " Medium", " Light"];

        public static void RegisterFontFromStream(Stream stream)
        {
            var typeface = SKTypeface.FromStream(stream) ?? throw new ArgumentException("The stream holds no font Skia can read.", nameof(stream));
            lock (Families)
            {
                var name = typeface.FamilyName;
                foreach (var word in StyleWords)
                    if (name.EndsWith(word, StringComparison.Ordinal)) name = name[..^word.Length];
                if (!Families.TryGetValue(name, out var faces)) Families[name] = faces = [];
                faces.Add(typeface);
                Found.Clear();
            }
        }

        /// <summary>The face of a family nearest a weight, or null when the family is not to be had.</summary>
        internal static SKTypeface? Find(string family, int weight)
        {
            lock (Families)
            {
                if (Found.TryGetValue((family, weight), out var known)) return known;
                var face = Families.TryGetValue(family, out var faces)
                    ? faces.MinBy(f => Math.Abs(f.FontWeight - weight))
                    : Settings.UseSystemFonts ? SKFontManager.Default.MatchFamily(family, new SKFontStyle(weight, 5, SKFontStyleSlant.Upright)) : null;
                return Found[(family, weight)] = face;
            }
        }

        internal static IReadOnlyList<SKTypeface> Registered
        {
            get { lock (Families) return Families.Values.SelectMany(f => f).ToList(); }
        }

        /// <summary>The face any text falls back to when none of its families is to be had.</summary>
        internal static SKTypeface Fallback
        {
            get { lock (Families) return Families.Values.FirstOrDefault()?.FirstOrDefault() ?? SKTypeface.Default; }
        }
    }
}
