// Stand-in for QuestPDF (not served here): the layout elements. Each element measures itself in the space it is
// offered (it fits whole, in part, or not at all) and draws itself in the box its parent gives it; columns and
// tables remember how far they got, so the next page goes on from there.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Elements;

/// <summary>
/// QuestPDF's space plan also has an empty kind for content that takes no room. Here such content
/// reports Full with zero size, as Empty does.
/// </summary>
internal enum Fit { Wrap, Partial, Full }

internal readonly record struct Plan(Fit Fit, float Width, float Height)
{
    public static Plan Wrap => new(Fit.Wrap, 0, 0);
    public Plan With(float width, float height) => this with { Width = width, Height = height };
}

internal abstract class Element
{
    public abstract Plan Measure(float width, float height);

    public abstract void Draw(SKCanvas canvas, float width, float height);

    public virtual IEnumerable<Element> Children => [];

    /// <summary>Forgets how far the element got, for drawing it again from the start.</summary>
    public virtual void Reset()
    {
        foreach (var child in Children) child.Reset();
    }

    protected static void DrawAt(Element element, SKCanvas canvas, float x, float y, float width, float height)
    {
        canvas.Save();
        canvas.Translate(x, y);
        element.Draw(canvas, width, height);
        canvas.Restore();
    }
}

internal sealed class Empty : Element
{
    public static readonly Empty Instance = new();
    public override Plan Measure(float width, float height) => new(Fit.Full, 0, 0);
    public override void Draw(SKCanvas canvas, float width, float height) { }
}

/// <summary>A place for one element; what wraps an element is a slot itself.</summary>
internal class Slot : Element, IContainer
{
    public Element Child { get; set; } = Empty.Instance;
    public override IEnumerable<Element> Children => [Child];
    public override Plan Measure(float width, float height) => Child.Measure(width, height);
    public override void Draw(SKCanvas canvas, float width, float height) => Child.Draw(canvas, width, height);
}

internal sealed class Padding : Slot
{
    public float Left, Top, Right, Bottom;

    public override Plan Measure(float width, float height)
    {
        if (width < Left + Right || height < Top + Bottom) return Plan.Wrap;
        var plan = Child.Measure(width - Left - Right, height - Top - Bottom);
        return plan.Fit == Fit.Wrap ? plan : plan.With(plan.Width + Left + Right, plan.Height + Top + Bottom);
    }

    public override void Draw(SKCanvas canvas, float width, float height) =>
        DrawAt(Child, canvas, Left, Top, Math.Max(0, width - Left - Right), Math.Max(0, height - Top - Bottom));
}

internal sealed class Constrain : Slot
{
    public float MinWidth, MaxWidth = float.PositiveInfinity, MinHeight, MaxHeight = float.PositiveInfinity;

    public override Plan Measure(float width, float height)
    {
        if (MinWidth > width + 0.01f || MinHeight > height + 0.01f) return Plan.Wrap;
        var plan = Child.Measure(Math.Min(width, MaxWidth), Math.Min(height, MaxHeight));
        return plan.Fit == Fit.Wrap ? plan
            : plan.With(Math.Clamp(plan.Width, MinWidth, Math.Max(MinWidth, MaxWidth)), Math.Clamp(plan.Height, MinHeight, Math.Max(MinHeight, MaxHeight)));
    }

    public override void Draw(SKCanvas canvas, float width, float height) =>
        Child.Draw(canvas, Math.Clamp(width, MinWidth, Math.Max(MinWidth, MaxWidth)), Math.Clamp(height, MinHeight, Math.Max(MinHeight, MaxHeight)));
}

/// <summary>Places its element at its own size: -1 where the side is not set, else 0 start, 0.5 centre, 1 end.</summary>
internal sealed class Align : Slot
{
    public float Horizontal = -1, Vertical = -1;

    public override Plan Measure(float width, float height) => Child.Measure(width, height);

    public override void Draw(SKCanvas canvas, float width, float height)
    {
        var plan = Child.Measure(width, height);
        var w = Horizontal < 0 ? width : Math.Min(plan.Width, width);
        var h = Vertical < 0 ? height : Math.Min(plan.Height, height);
        DrawAt(Child, canvas, Math.Max(0, Horizontal) * (width - w), Math.Max(0, Vertical) * (height - h), w, h);
    }
}

internal sealed class Extend : Slot
{
    public override Plan Measure(float width, float height)
    {
        var plan = Child.Measure(width, height);
        return plan.Fit == Fit.Wrap ? plan
            : plan.With(float.IsFinite(width) ? width : plan.Width, float.IsFinite(height) ? height : plan.Height);
    }
}

internal sealed class ShowEntire : Slot
{
    public override Plan Measure(float width, float height) =>
        Child.Measure(width, height) is { Fit: Fit.Full } plan ? plan : Plan.Wrap;
}

internal sealed class Unconstrained : Slot
{
    public override Plan Measure(float width, float height) =>
        Child.Measure(float.PositiveInfinity, float.PositiveInfinity).Fit == Fit.Wrap ? Plan.Wrap : new Plan(Fit.Full, 0, 0);

    public override void Draw(SKCanvas canvas, float width, float height)
    {
        var plan = Child.Measure(float.PositiveInfinity, float.PositiveInfinity);
        Child.Draw(canvas, plan.Width, plan.Height);
    }
}

/// <summary>Shrinks its element, as little as needed, until it fits whole.</summary>
internal sealed class ScaleToFit : Slot
{
    public override Plan Measure(float width, float height)
    {
        var scale = Scale(width, height);
        var plan = Child.Measure(width / scale, height / scale);
        return plan.Fit == Fit.Wrap ? plan : plan.With(plan.Width * scale, plan.Height * scale);
    }

    public override void Draw(SKCanvas canvas, float width, float height)
    {
        var scale = Scale(width, height);
        canvas.Save();
        canvas.Scale(scale);
        Child.Draw(canvas, width / scale, height / scale);
        canvas.Restore();
    }

    private float Scale(float width, float height)
    {
        if (Child.Measure(width, height).Fit == Fit.Full) return 1f;
        float low = 0.01f, high = 1f;
        for (var i = 0; i < 12; i++)
        {
            var mid = (low + high) / 2;
            if (Child.Measure(width / mid, height / mid).Fit == Fit.Full) low = mid; else high = mid;
        }
        return low;
    }
}

/// <summary>Turns its element a quarter (1 clockwise, -1 counter-clockwise) or a half turn (2).</summary>
internal sealed class Rotate : Slot
{
    /// <summary>
    /// QuestPDF also rotates by any angle, but this stub knows only the quarter turns (1 and -1)
    /// and the half turn (2).
    /// </summary>
    public int Turns;

    public override Plan Measure(float width, float height)
    {
        if (Turns == 2) return Child.Measure(width, height);
        var plan = Child.Measure(height, width);
        return plan.With(plan.Height, plan.Width);
    }

    public override void Draw(SKCanvas canvas, float width, float height)
    {
        canvas.Save();
        switch (Turns)
        {
            case 1: canvas.Translate(width, 0); canvas.RotateDegrees(90); Child.Draw(canvas, height, width); break;
            case -1: canvas.Translate(0, height); canvas.RotateDegrees(-90); Child.Draw(canvas, height, width); break;
            default: canvas.Translate(width, height); canvas.RotateDegrees(180); Child.Draw(canvas, width, height); break;
        }
        canvas.Restore();
    }
}

internal sealed class Translate : Slot
{
    public float X, Y;

    public override void Draw(SKCanvas canvas, float width, float height) => DrawAt(Child, canvas, X, Y, width, height);
}

internal sealed class Background : Slot
{
    public SKColor Color;

    public override void Draw(SKCanvas canvas, float width, float height)
    {
        using var paint = new SKPaint { Color = Color, IsAntialias = false };
        canvas.DrawRect(0, 0, width, height, paint);
        Child.Draw(canvas, width, height);
    }
}

internal sealed class Border : Slot
{
    public float Left, Top, Right, Bottom;
    public SKColor Color = SKColors.Black;

    public override void Draw(SKCanvas canvas, float width, float height)
    {
        Child.Draw(canvas, width, height);
        using var paint = new SKPaint { Color = Color, IsAntialias = true };
        if (Top > 0) canvas.DrawRect(-Left / 2, -Top / 2, width + (Left + Right) / 2, Top, paint);
        if (Bottom > 0) canvas.DrawRect(-Left / 2, height - Bottom / 2, width + (Left + Right) / 2, Bottom, paint);
        if (Left > 0) canvas.DrawRect(-Left / 2, -Top / 2, Left, height + (Top + Bottom) / 2, paint);
        if (Right > 0) canvas.DrawRect(width - Right / 2, -Top / 2, Right, height + (Top + Bottom) / 2, paint);
    }
}

/// <summary>Items one under another, with spacing between; it breaks between items, and inside the item that does not fit.</summary>
internal sealed class Column : Element
{
    public readonly List<Slot> Items = [];
    public float Spacing;
    private int _first;

    public override IEnumerable<Element> Children => Items;

    public override void Reset()
    {
        _first = 0;
        base.Reset();
    }

    public override Plan Measure(float width, float height)
    {
        if (_first >= Items.Count) return new Plan(Fit.Full, 0, 0);
        float used = 0, widest = 0;
        for (var i = _first; i < Items.Count; i++)
        {
            var gap = i > _first ? Spacing : 0;
            var plan = Items[i].Measure(width, Math.Max(0, height - used - gap));
            if (plan.Fit == Fit.Wrap) return i == _first ? Plan.Wrap : new Plan(Fit.Partial, widest, used);
            used += gap + plan.Height;
            widest = Math.Max(widest, plan.Width);
            if (plan.Fit == Fit.Partial) return new Plan(Fit.Partial, widest, used);
        }
        return new Plan(Fit.Full, widest, used);
    }

    public override void Draw(SKCanvas canvas, float width, float height)
    {
        float y = 0;
        for (var i = _first; i < Items.Count; i++)
        {
            var gap = i > _first ? Spacing : 0;
            var plan = Items[i].Measure(width, Math.Max(0, height - y - gap));
            if (plan.Fit == Fit.Wrap) { _first = i; return; }
            DrawAt(Items[i], canvas, 0, y + gap, width, plan.Height);
            y += gap + plan.Height;
            if (plan.Fit == Fit.Partial) { _first = i; return; }
        }
        _first = Items.Count;
    }
}

internal enum Sizing { Constant, Relative, Auto }

/// <summary>Items side by side: fixed widths, their own widths, and shares of what is left. Mirrored right to left.</summary>
internal sealed class Row : Element
{
    public readonly List<(Sizing Kind, float Size, Slot Slot)> Items = [];
    private readonly HashSet<int> _done = [];

    public override IEnumerable<Element> Children => Items.Select(i => i.Slot);

    public override void Reset()
    {
        _done.Clear();
        base.Reset();
    }

    private float[]? Widths(float width, float height)
    {
        var widths = Items.Select(i => i.Kind switch
        {
            Sizing.Constant => i.Size,
            Sizing.Auto => i.Slot.Measure(float.PositiveInfinity, height).Width,
            _ => 0f,
        }).ToArray();
        var rest = width - widths.Sum();
        var shares = Items.Where(i => i.Kind == Sizing.Relative).Sum(i => i.Size);
        if (rest < -0.01f || (shares > 0 && !float.IsFinite(rest))) return null;
        for (var i = 0; i < Items.Count; i++)
            if (Items[i].Kind == Sizing.Relative) widths[i] = shares > 0 ? rest * Items[i].Size / shares : 0;
        return widths;
    }

    public override Plan Measure(float width, float height)
    {
        if (Widths(width, height) is not { } widths) return Plan.Wrap;
        var fit = Fit.Full;
        float tallest = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            if (_done.Contains(i)) continue;
            var plan = Items[i].Slot.Measure(widths[i], height);
            if (plan.Fit == Fit.Wrap) return Plan.Wrap;
            if (plan.Fit == Fit.Partial) fit = Fit.Partial;
            tallest = Math.Max(tallest, plan.Height);
        }
        return new Plan(fit, widths.Sum(), tallest);
    }

    public override void Draw(SKCanvas canvas, float width, float height)
    {
        if (Widths(width, height) is not { } widths) return;
        float x = 0;
        for (var i = 0; i < Items.Count; i++)
        {
            var left = Context.RightToLeft ? widths.Sum() - x - widths[i] : x;
            x += widths[i];
            if (_done.Contains(i)) continue;
            var plan = Items[i].Slot.Measure(widths[i], height);
            DrawAt(Items[i].Slot, canvas, left, 0, widths[i], height);
            if (plan.Fit == Fit.Full) _done.Add(i);
        }
    }
}

/// <summary>Cells filled in row by row; the header repeats on each page; pages break between rows.</summary>
internal sealed class Table : Element
{
    /// <summary>
    /// Unlike QuestPDF tables, cells here take no row or column span and no explicit position, and
    /// the table has no footer. Cells fill the columns in the order they were added, and each row
    /// is as tall as its tallest cell measured at unbounded height.
    /// </summary>
    public readonly List<(bool Relative, float Size)> Columns = [];
    public readonly List<Slot> Header = [];
    public readonly List<Slot> Cells = [];
    private int _firstRow;

    public override IEnumerable<Element> Children => Header.Concat(Cells);

    public override void Reset()
    {
        _firstRow = 0;
        base.Reset();
    }

    private int RowCount => Columns.Count == 0 ? 0 : (Cells.Count + Columns.Count - 1) / Columns.Count;

    private float[] Widths(float width)
    {
        var fixedWidth = Columns.Where(c => !c.Relative).Sum(c => c.Size);
        var shares = Columns.Where(c => c.Relative).Sum(c => c.Size);
        var rest = Math.Max(0, float.IsFinite(width) ? width - fixedWidth : 0);
        return Columns.Select(c => c.Relative ? (shares > 0 ? rest * c.Size / shares : 0) : c.Size).ToArray();
    }

    private static float Height(IEnumerable<Slot> cells, float[] widths) =>
        cells.Select((cell, i) => cell.Measure(widths[i], float.PositiveInfinity).Height).DefaultIfEmpty(0).Max();

    private IEnumerable<Slot> RowCells(int row) => Cells.Skip(row * Columns.Count).Take(Columns.Count);

    public override Plan Measure(float width, float height)
    {
        var widths = Widths(width);
        var total = widths.Sum();
        var used = Height(Header, widths);
        if (_firstRow >= RowCount) return new Plan(Fit.Full, total, Header.Count > 0 && RowCount == 0 ? used : 0);
        for (var row = _firstRow; row < RowCount; row++)
        {
            var h = Height(RowCells(row), widths);
            if (used + h > height + 0.01f) return row == _firstRow ? Plan.Wrap : new Plan(Fit.Partial, total, used);
            used += h;
        }
        return new Plan(Fit.Full, total, used);
    }

    public override void Draw(SKCanvas canvas, float width, float height)
    {
        var widths = Widths(width);
        float y = DrawRow(canvas, Header, widths, 0);
        for (; _firstRow < RowCount; _firstRow++)
        {
            var cells = RowCells(_firstRow).ToList();
            if (y + Height(cells, widths) > height + 0.01f) return;
            y = DrawRow(canvas, cells, widths, y);
        }
    }

    private static float DrawRow(SKCanvas canvas, IReadOnlyList<Slot> cells, float[] widths, float y)
    {
        var h = Height(cells, widths);
        float x = 0, total = widths.Sum();
        for (var i = 0; i < cells.Count; i++)
        {
            DrawAt(cells[i], canvas, Context.RightToLeft ? total - x - widths[i] : x, y, widths[i], h);
            x += widths[i];
        }
        return y + h;
    }
}

/// <summary>Layers drawn one over another in the same box; the primary layer gives the size.</summary>
internal sealed class Layers : Element
{
    public readonly List<Slot> Items = [];
    public Slot Primary = new();

    public override IEnumerable<Element> Children => Items;
    public override Plan Measure(float width, float height) => Primary.Measure(width, height);

    public override void Draw(SKCanvas canvas, float width, float height)
    {
        foreach (var layer in Items) layer.Draw(canvas, width, height);
    }
}

/// <summary>A picture fitted into its box, its proportions kept.</summary>
internal abstract class Picture : Element
{
    protected abstract SKSize Natural { get; }
    protected abstract void Paint(SKCanvas canvas);

    private float Scale(float width, float height) =>
        Natural.Width <= 0 || Natural.Height <= 0 ? 0
            : float.IsFinite(width) || float.IsFinite(height)
                ? Math.Min(float.IsFinite(width) ? width / Natural.Width : float.MaxValue, float.IsFinite(height) ? height / Natural.Height : float.MaxValue)
                : 1;

    public override Plan Measure(float width, float height)
    {
        var scale = Scale(width, height);
        return new Plan(Fit.Full, Natural.Width * scale, Natural.Height * scale);
    }

    public override void Draw(SKCanvas canvas, float width, float height)
    {
        var scale = Scale(width, height);
        if (scale <= 0) return;
        canvas.Save();
        canvas.Scale(scale);
        Paint(canvas);
        canvas.Restore();
    }
}

internal sealed class Bitmap(byte[] data) : Picture
{
    /// <summary>
    /// QuestPDF throws on image data it cannot decode. Here the image is null instead, so it
    /// measures as zero by zero and draws nothing.
    /// </summary>
    private readonly SKImage? _image = SKImage.FromEncodedData(data);
    protected override SKSize Natural => _image is null ? SKSize.Empty : new SKSize(_image.Width, _image.Height);

    protected override void Paint(SKCanvas canvas)
    {
        if (_image is not null) canvas.DrawImage(_image, 0, 0, new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.Linear));
    }
}

/// <summary>The SVG the documents make: a viewBox, and rects and paths filled in one colour each.</summary>
internal sealed partial class Vector : Picture
{
    /// <summary>
    /// This reads far less than QuestPDF's SVG support: only the viewBox size and the fill of rect
    /// and path elements. Strokes, groups, transforms, gradients and text in the SVG are not drawn.
    /// </summary>
    private readonly SKSize _size;
    private readonly List<(SKPath Path, SKColor Color)> _shapes = [];

    public Vector(string svg)
    {
        var box = ViewBox().Match(svg);
        var numbers = box.Success ? box.Groups[1].Value.Split([' ', ','], StringSplitOptions.RemoveEmptyEntries).Select(Number).ToArray() : [0f, 0f, 0f, 0f];
        _size = new SKSize(numbers[2], numbers[3]);
        foreach (System.Text.RegularExpressions.Match shape in Shape().Matches(svg))
        {
            string Attribute(string name, string otherwise) =>
                System.Text.RegularExpressions.Regex.Match(shape.Value, $"\\s{name}=\"([^\"]*)\"") is { Success: true } m ? m.Groups[1].Value : otherwise;
            SKPath? path;
            if (shape.Groups[1].Value == "path") path = SKPath.ParseSvgPathData(Attribute("d", ""));
            else
            {
                var all = System.Globalization.CultureInfo.InvariantCulture;
                var (w, h) = (Attribute("width", _size.Width.ToString(all)), Attribute("height", _size.Height.ToString(all)));
                path = SKPath.ParseSvgPathData($"M{Attribute("x", "0")} {Attribute("y", "0")}h{w}v{h}h-{w}z");
            }
            var fill = Attribute("fill", "#000");
            if (path is not null && fill != "none") _shapes.Add((path, SKColor.Parse(fill)));
        }
    }

    protected override SKSize Natural => _size;

    protected override void Paint(SKCanvas canvas)
    {
        using var paint = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Fill };
        foreach (var (path, color) in _shapes)
        {
            paint.Color = color;
            canvas.DrawPath(path, paint);
        }
    }

    private static float Number(string text) => float.Parse(text, System.Globalization.CultureInfo.InvariantCulture);

    [System.Text.RegularExpressions.GeneratedRegex("viewBox=\"([^\"]*)\"")]
    private static partial System.Text.RegularExpressions.Regex ViewBox();

    [System.Text.RegularExpressions.GeneratedRegex("<(rect|path)\\b[^>]*>")]
    private static partial System.Text.RegularExpressions.Regex Shape();
}

/// <summary>What the page being laid out tells the elements on it.</summary>
internal static class Context
{
    [ThreadStatic] public static TextStyle? PageStyle;
    [ThreadStatic] public static bool RightToLeft;
    [ThreadStatic] public static int PageNumber;
    [ThreadStatic] public static int TotalPages;
}
