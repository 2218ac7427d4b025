// Stand-in for QuestPDF (not served here): text. Words are wrapped greedily; each character is drawn in the first
// of the style's families that has it; each run is shaped by HarfBuzz, so Nastaliq joins; a line of mixed
// directions is ordered by a plain reading of the bidi rules (runs of the other direction reversed as a whole).
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using QuestPDF.Drawing;
using QuestPDF.Infrastructure;
using SkiaSharp;
using SkiaSharp.HarfBuzz;

namespace QuestPDF.Elements;

/// <summary>
/// Measure and Draw both rebuild the lines through Layout. Layout cuts each span's text into words,
/// spaces and line breaks, shapes each word with Make, wraps greedily, then cuts the block to
/// MaxLines with an ellipsis. Make picks a face per character with Face and caches shaped runs in
/// Shaped. Draw puts each line's words in drawn order with Visual and draws each piece's glyphs on
/// the line's baseline, starting from the right edge when the block reads right to left.
/// </summary>
internal sealed class TextSpan
{
    public string? Text;
    public Func<string>? Dynamic;
    public TextStyle Style = TextStyle.Default;
}

internal sealed partial class TextBlock : Element
{
    public readonly List<TextSpan> Spans = [];
    public TextStyle Style = TextStyle.Default;
    public int MaxLines = int.MaxValue;
    public bool? RightToLeft;

    private sealed record Piece(SKFont Font, ushort[] Glyphs, SKPoint[] Points, float Width, bool Rtl);

    private sealed class Word
    {
        public List<Piece> Pieces = [];
        public float Width;
        public char Class;      // R right to left, L left to right, N neutral
        public bool Space, Break;
        public SKColor Color;
        public TextStyle Style = TextStyle.Default;
        public string Text = "";
    }

    private sealed record Line(List<Word> Words, float Width, float Ascent, float Descent);

    private static readonly ConcurrentDictionary<SKTypeface, SKShaper> Shapers = new();
    private static readonly ConcurrentDictionary<(SKTypeface, float, string, float), Piece> Shaped = new();

    public override Plan Measure(float width, float height)
    {
        var lines = Layout(width, out _);
        var h = lines.Sum(l => l.Ascent + l.Descent);
        return h > height + 0.01f ? Plan.Wrap : new Plan(Fit.Full, Math.Min(width, lines.Max(l => l.Width)), h);
    }

    public override void Draw(SKCanvas canvas, float width, float height)
    {
        var lines = Layout(width, out var rtl);
        float y = 0;
        using var paint = new SKPaint { IsAntialias = true };
        foreach (var line in lines)
        {
            var x = rtl ? width - line.Width : 0;
            foreach (var word in Visual(line.Words, rtl))
            {
                paint.Color = word.Color;
                var pieces = word.Class == 'R' ? Enumerable.Reverse(word.Pieces) : word.Pieces;
                foreach (var piece in pieces)
                {
                    if (piece.Glyphs.Length > 0)
                    {
                        using var builder = new SKTextBlobBuilder();
                        builder.AddPositionedRun(piece.Glyphs, piece.Font, piece.Points);
                        using var blob = builder.Build();
                        if (blob is not null) canvas.DrawText(blob, x, y + line.Ascent, paint);
                    }
                    x += piece.Width;
                }
            }
            y += line.Ascent + line.Descent;
        }
    }

    private List<Line> Layout(float width, out bool rtl)
    {
        var words = new List<Word>();
        var page = Context.PageStyle ?? TextStyle.Default;
        foreach (var span in Spans)
        {
            var style = span.Style.Over(Style).Over(page);
            var text = Controls().Replace(span.Dynamic?.Invoke() ?? span.Text ?? "", "");
            foreach (Match token in Token().Matches(text))
                words.Add(token.Value == "\n" ? new Word { Break = true, Style = style } : Make(token.Value, style));
        }
        var first = words.FirstOrDefault(w => w.Class != 'N');
        rtl = RightToLeft ?? (Context.RightToLeft || first?.Class == 'R');

        var lines = new List<Line>();
        var current = new List<Word>();
        float lineWidth = 0, pending = 0;
        void Close()
        {
            var fallback = words.Count > 0 ? words[0].Style : Style.Over(page);
            lines.Add(Measured(current, lineWidth, fallback));
            current = [];
            lineWidth = pending = 0;
        }
        foreach (var word in words)
        {
            if (word.Break) { Close(); continue; }
            if (word.Space) { if (current.Count > 0) { current.Add(word); pending += word.Width; } continue; }
            if (current.Count > 0 && lineWidth + pending + word.Width > width + 0.01f)
            {
                while (current.Count > 0 && current[^1].Space) current.RemoveAt(current.Count - 1);
                Close();
            }
            if (current.Count == 0 && word.Width > width + 0.01f)
            {
                foreach (var part in Split(word, width))
                {
                    if (current.Count > 0) Close();
                    current.Add(part);
                    lineWidth = part.Width;
                }
                continue;
            }
            current.Add(word);
            lineWidth += pending + word.Width;
            pending = 0;
        }
        while (current.Count > 0 && current[^1].Space) current.RemoveAt(current.Count - 1);
        if (current.Count > 0 || lines.Count == 0) Close();

        if (lines.Count > MaxLines)
        {
            lines.RemoveRange(MaxLines, lines.Count - MaxLines);
            var last = lines[^1].Words;
            var ellipsis = Make("…", last.Count > 0 ? last[^1].Style : Style.Over(page));
            while (last.Count > 0 && last.Sum(w => w.Width) + ellipsis.Width > width)
            {
                if (last[^1].Text.Length > 1 && !last[^1].Space) last[^1] = Make(last[^1].Text[..^1], last[^1].Style);
                else last.RemoveAt(last.Count - 1);
            }
            last.Add(ellipsis);
            lines[^1] = Measured(last, last.Sum(w => w.Width), ellipsis.Style);
        }
        return lines;
    }

    private static Line Measured(List<Word> words, float width, TextStyle fallback)
    {
        var fonts = words.SelectMany(w => w.Pieces).Select(p => p.Font).DefaultIfEmpty(new SKFont(Face(fallback, ' '), fallback.Size ?? 12)).ToList();
        return new Line(words, width, fonts.Max(f => -f.Metrics.Ascent), fonts.Max(f => f.Metrics.Descent));
    }

    /// <summary>A word too wide for the line, cut into parts that fit.</summary>
    private static IEnumerable<Word> Split(Word word, float width)
    {
        var rest = word.Text;
        while (rest.Length > 0)
        {
            var take = 1;
            while (take < rest.Length && Make(rest[..(take + 1)], word.Style).Width <= width) take++;
            yield return Make(rest[..take], word.Style);
            rest = rest[take..];
        }
    }

    private static Word Make(string text, TextStyle style)
    {
        var word = new Word { Text = text, Style = style, Space = text.Trim().Length == 0, Color = SKColor.Parse(style.Color ?? "#000000") };
        var size = style.Size ?? 12;
        var spacing = (style.Spacing ?? 0) * size;
        var runs = new List<(SKTypeface Face, string Text)>();
        for (var i = 0; i < text.Length; i += char.IsSurrogatePair(text, i) ? 2 : 1)
        {
            var cp = char.ConvertToUtf32(text, i);
            // A mark or a bracket goes with the letters beside it, so that it is shaped (and mirrored) with them.
            var letter = text.AsSpan(i).IndexOfAnyExcept(Marks);
            var face = char.IsLetterOrDigit(text, i) ? Face(style, cp)
                : runs.Count > 0 && Has(runs[^1].Face, cp) ? runs[^1].Face
                : letter > 0 && Face(style, text[i + letter]) is var next && Has(next, cp) ? next
                : Face(style, cp);
            var chars = char.ConvertFromUtf32(cp);
            if (runs.Count > 0 && runs[^1].Face == face) runs[^1] = (face, runs[^1].Text + chars);
            else runs.Add((face, chars));
        }
        if (Shaped.Count > 50_000) Shaped.Clear();
        foreach (var (face, run) in runs)
        {
            var piece = Shaped.GetOrAdd((face, size, run, spacing), key =>
            {
                var font = new SKFont(key.Item1, key.Item2) { Subpixel = true };
                var shaped = Shapers.GetOrAdd(key.Item1, f => new SKShaper(f)).Shape(key.Item3, font);
                var points = shaped.Points.Select((p, n) => new SKPoint(p.X + n * key.Item4, p.Y)).ToArray();
                return new Piece(font, shaped.Codepoints.Select(g => (ushort)g).ToArray(), points,
                    shaped.Width + points.Length * key.Item4, IsRtl(key.Item3));
            });
            word.Pieces.Add(piece);
            word.Width += piece.Width;
        }
        word.Class = text.Any(c => IsRtlChar(c)) ? 'R' : text.Any(char.IsLetterOrDigit) ? 'L' : 'N';
        return word;
    }

    /// <summary>The first of the style's families that has the character, at the style's weight; else any registered face that has it.</summary>
    private static SKTypeface Face(TextStyle style, int codepoint)
    {
        SKTypeface? first = null;
        foreach (var family in style.Families ?? [])
        {
            if (FontManager.Find(family, style.Weight ?? 400) is not { } face) continue;
            first ??= face;
            if (Has(face, codepoint)) return face;
        }
        return FontManager.Registered.FirstOrDefault(face => Has(face, codepoint)) ?? first ?? FontManager.Fallback;
    }

    /// <summary>The line's words in the order they are drawn, left to right.</summary>
    private static List<Word> Visual(List<Word> words, bool rtl)
    {
        var classes = words.Select(w => w.Class).ToArray();
        for (var i = 0; i < classes.Length; i++)
        {
            if (classes[i] != 'N') continue;
            var before = Array.FindLastIndex(classes, i, c => c != 'N');
            var after = Array.FindIndex(words.Select(w => w.Class).ToArray(), i, c => c != 'N');
            classes[i] = before >= 0 && after >= 0 && classes[before] == words[after].Class ? classes[before] : rtl ? 'R' : 'L';
        }
        var order = Enumerable.Range(0, words.Count).ToList();
        if (rtl) order.Reverse();
        var other = rtl ? 'L' : 'R';
        for (var i = 0; i < order.Count;)
        {
            if (classes[order[i]] != other) { i++; continue; }
            var end = i;
            while (end < order.Count && classes[order[end]] == other) end++;
            order.Reverse(i, end - i);
            i = end;
        }
        return order.Select(i => words[i]).ToList();
    }

    private static readonly System.Buffers.SearchValues<char> Marks = System.Buffers.SearchValues.Create("()[]{}<>«»\"'.,:;!?-–—·/\\*#%&+=");

    private static readonly ConcurrentDictionary<SKTypeface, SKFont> Probes = new();

    private static bool Has(SKTypeface face, int codepoint) => Probes.GetOrAdd(face, f => new SKFont(f)).GetGlyph(codepoint) != 0;

    private static bool IsRtlChar(char c) => c is >= '\u0590' and <= '\u08FF' or >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF';

    private static bool IsRtl(string text) => text.Any(IsRtlChar);

    [GeneratedRegex("\n|[ ]+|[^ \n]+")]
    private static partial Regex Token();

    [GeneratedRegex("[\u200E\u200F\u202A-\u202E\u2066-\u2069]")]
    private static partial Regex Controls();
}
