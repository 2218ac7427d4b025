// Stand-in for QuestPDF (not served here): the fluent members PriveLio.Printing calls, building the elements of
// Elements.cs, and the document that draws them to PDF (SKDocument) and PNG (SKSurface).
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document : IDocument
{
    private readonly Action<IDocumentContainer> _compose;

    private Document(Action<IDocumentContainer> compose) => _compose = compose;

    public static Document Create(Action<IDocumentContainer> handler) => new(handler);

    private sealed class Container : IDocumentContainer
    {
        public readonly List<PageDescriptor> Pages = [];

        public void Page(Action<PageDescriptor> handler)
        {
            var page = new PageDescriptor();
            handler(page);
            Pages.Add(page);
        }
    }

    /// <summary>Lays the pages out once to count them, then again to draw each onto a canvas the callback opens.</summary>
    internal void Render(Func<PageSize, SKCanvas> begin, Action end)
    {
        var container = new Container();
        _compose(container);
        var total = 0;
        using (var counter = new SKNoDrawCanvas(1, 1))
            foreach (var page in container.Pages) total += page.Render(_ => counter, () => { }, 0, 0);
        foreach (var page in container.Pages) page.Reset();
        var number = 0;
        foreach (var page in container.Pages) number += page.Render(begin, end, number, total);
    }
}

public static class GenerateExtensions
{
    /// <summary>
    /// Only a Document built by Create can be generated here, by this method and by GenerateImages:
    /// any other IDocument fails the cast. QuestPDF generates any IDocument implementation.
    /// </summary>
    public static byte[] GeneratePdf(this IDocument document)
    {
        using var stream = new MemoryStream();
        using (var pdf = SKDocument.CreatePdf(stream))
        {
            ((Document)document).Render(size => pdf.BeginPage(size.Width, size.Height), pdf.EndPage);
            pdf.Close();
        }
        return stream.ToArray();
    }

    public static IEnumerable<byte[]> GenerateImages(this IDocument document, ImageGenerationSettings settings)
    {
        var images = new List<byte[]>();
        SKSurface? surface = null;
        ((Document)document).Render(size =>
        {
            var scale = settings.RasterDpi / 72f;
            surface = SKSurface.Create(new SKImageInfo((int)Math.Ceiling(size.Width * scale), (int)Math.Ceiling(size.Height * scale)));
            surface.Canvas.Clear(SKColors.White);
            surface.Canvas.Scale(scale);
            return surface.Canvas;
        }, () =>
        {
            using var image = surface!.Snapshot();
            using var png = image.Encode(SKEncodedImageFormat.Png, 100);
            images.Add(png.ToArray());
            surface.Dispose();
        });
        return images;
    }
}

public sealed class PageDescriptor
{
    private PageSize _size = PageSizes.A4;
    private float _left, _top, _right, _bottom;
    private bool _rightToLeft;
    private SKColor _color = SKColors.White;
    private TextStyle _style = TextStyle.Default;
    private readonly Slot _header = new(), _content = new(), _footer = new();

    public void Size(PageSize size) => _size = size;
    public void Size(float width, float height, Unit unit = Unit.Point) => _size = new(width.Points(unit), height.Points(unit));
    public void Margin(float value, Unit unit = Unit.Point) => _left = _top = _right = _bottom = value.Points(unit);
    public void MarginLeft(float value, Unit unit = Unit.Point) => _left = value.Points(unit);
    public void MarginRight(float value, Unit unit = Unit.Point) => _right = value.Points(unit);
    public void MarginTop(float value, Unit unit = Unit.Point) => _top = value.Points(unit);
    public void MarginBottom(float value, Unit unit = Unit.Point) => _bottom = value.Points(unit);
    public void ContentFromRightToLeft() => _rightToLeft = true;
    public void PageColor(string color) => _color = SKColor.Parse(color);
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => _style = style(TextStyle.Default);
    public IContainer Header() => _header;
    public IContainer Content() => _content;
    public IContainer Footer() => _footer;

    internal void Reset()
    {
        _header.Reset();
        _content.Reset();
        _footer.Reset();
    }

    /// <summary>Draws as many pages as the content takes; returns how many.</summary>
    internal int Render(Func<PageSize, SKCanvas> begin, Action end, int before, int total)
    {
        Context.PageStyle = _style;
        Context.RightToLeft = _rightToLeft;
        Context.TotalPages = total;
        float width = _size.Width - _left - _right, height = _size.Height - _top - _bottom;
        var pages = 0;
        while (true)
        {
            Context.PageNumber = before + ++pages;
            var canvas = begin(_size);
            using (var paint = new SKPaint { Color = _color }) canvas.DrawRect(0, 0, _size.Width, _size.Height, paint);
            _header.Reset();
            _footer.Reset();
            var top = _header.Measure(width, height).Height;
            var bottom = _footer.Measure(width, height - top).Height;
            var space = Math.Max(0, height - top - bottom);
            var plan = _content.Measure(width, space);
            canvas.Save();
            canvas.Translate(_left, _top);
            _header.Draw(canvas, width, top);
            canvas.Save();
            canvas.Translate(0, top);
            // Content that fits nowhere is drawn whole on this page (cut off at its edge) rather than never.
            _content.Draw(canvas, width, plan.Fit == Fit.Wrap ? float.PositiveInfinity : space);
            canvas.Restore();
            canvas.Translate(0, height - bottom);
            _footer.Draw(canvas, width, bottom);
            canvas.Restore();
            end();
            if (plan.Fit != Fit.Partial) return pages;
        }
    }
}

public sealed class ColumnDescriptor
{
    internal readonly Column Column = new();
    public void Spacing(float value, Unit unit = Unit.Point) => Column.Spacing = value.Points(unit);

    public IContainer Item()
    {
        var slot = new Slot();
        Column.Items.Add(slot);
        return slot;
    }
}

public sealed class RowDescriptor
{
    internal readonly Row Row = new();

    private IContainer Add(Sizing kind, float size)
    {
        var slot = new Slot();
        Row.Items.Add((kind, size, slot));
        return slot;
    }

    public IContainer RelativeItem(float size = 1) => Add(Sizing.Relative, size);
    public IContainer AutoItem() => Add(Sizing.Auto, 0);
    public IContainer ConstantItem(float size, Unit unit = Unit.Point) => Add(Sizing.Constant, size.Points(unit));
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal readonly List<(bool Relative, float Size)> Columns = [];
    public void ConstantColumn(float width, Unit unit = Unit.Point) => Columns.Add((false, width.Points(unit)));
    public void RelativeColumn(float width = 1) => Columns.Add((true, width));
}

public sealed class TableCellDescriptor
{
    internal readonly List<Slot> Cells;
    internal TableCellDescriptor(List<Slot> cells) => Cells = cells;

    public IContainer Cell()
    {
        var slot = new Slot();
        Cells.Add(slot);
        return slot;
    }
}

public sealed class TableDescriptor
{
    internal readonly Table Table = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
    {
        var columns = new TableColumnsDefinitionDescriptor();
        handler(columns);
        Table.Columns.AddRange(columns.Columns);
    }

    public void Header(Action<TableCellDescriptor> handler) => handler(new TableCellDescriptor(Table.Header));
    public IContainer Cell() => new TableCellDescriptor(Table.Cells).Cell();
}

public sealed class LayersDescriptor
{
    internal readonly Layers Layers = new();

    public IContainer Layer()
    {
        var slot = new Slot();
        Layers.Items.Add(slot);
        return slot;
    }

    public IContainer PrimaryLayer()
    {
        Layers.Primary = (Slot)Layer();
        return Layers.Primary;
    }
}

/// <summary>The style of a span, or of a whole block of text.</summary>
public class TextSpanDescriptor
{
    internal readonly TextSpan Span;
    internal TextSpanDescriptor(TextSpan span) => Span = span;

    private TextSpanDescriptor Style(Func<TextStyle, TextStyle> change)
    {
        Span.Style = change(Span.Style);
        return this;
    }

    public TextSpanDescriptor FontSize(float size) => Style(s => s.FontSize(size));
    public TextSpanDescriptor FontColor(string color) => Style(s => s.FontColor(color));
    public TextSpanDescriptor FontFamily(params string[] families) => Style(s => s.FontFamily(families));
    public TextSpanDescriptor SemiBold() => Style(s => s.SemiBold());
    public TextSpanDescriptor LetterSpacing(float spacing) => Style(s => s.LetterSpacing(spacing));
}

public sealed class TextBlockDescriptor : TextSpanDescriptor
{
    internal readonly TextBlock Block;
    internal TextBlockDescriptor(TextBlock block) : base(block.Spans[0]) => Block = block;

    public new TextBlockDescriptor FontSize(float size) { base.FontSize(size); return this; }
    public new TextBlockDescriptor FontColor(string color) { base.FontColor(color); return this; }
    public new TextBlockDescriptor FontFamily(params string[] families) { base.FontFamily(families); return this; }
    public new TextBlockDescriptor SemiBold() { base.SemiBold(); return this; }
    public new TextBlockDescriptor LetterSpacing(float spacing) { base.LetterSpacing(spacing); return this; }

    public TextBlockDescriptor ClampLines(int lines)
    {
        Block.MaxLines = lines;
        return this;
    }

    public TextBlockDescriptor DirectionFromRightToLeft()
    {
        Block.RightToLeft = true;
        return this;
    }
}

public sealed class TextDescriptor
{
    internal readonly TextBlock Block = new();

    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Block.Style = style(TextStyle.Default);

    private TextSpanDescriptor Add(TextSpan span)
    {
        Block.Spans.Add(span);
        return new TextSpanDescriptor(span);
    }

    public TextSpanDescriptor Span(string? text) => Add(new TextSpan { Text = text });
    public TextSpanDescriptor CurrentPageNumber() => Add(new TextSpan { Dynamic = () => Context.PageNumber.ToString(System.Globalization.CultureInfo.InvariantCulture) });
    public TextSpanDescriptor TotalPages() => Add(new TextSpan { Dynamic = () => Context.TotalPages.ToString(System.Globalization.CultureInfo.InvariantCulture) });
}

public sealed class ImageDescriptor
{
    /// <summary>
    /// This stub ignores FitArea, so the image is drawn the same with or without it. In QuestPDF,
    /// FitArea scales the image to fit the available space and keeps its aspect ratio.
    /// </summary>
    public void FitArea() { }
}

public static class ContainerExtensions
{
    private static T Put<T>(this IContainer container, T element) where T : Element
    {
        ((Slot)container).Child = element;
        return element;
    }

    private static IContainer Pad(IContainer c, float left, float top, float right, float bottom, Unit unit) =>
        c.Put(new Padding { Left = left.Points(unit), Top = top.Points(unit), Right = right.Points(unit), Bottom = bottom.Points(unit) });

    public static IContainer Padding(this IContainer c, float v, Unit unit = Unit.Point) => Pad(c, v, v, v, v, unit);
    public static IContainer PaddingTop(this IContainer c, float v, Unit unit = Unit.Point) => Pad(c, 0, v, 0, 0, unit);
    public static IContainer PaddingBottom(this IContainer c, float v, Unit unit = Unit.Point) => Pad(c, 0, 0, 0, v, unit);
    public static IContainer PaddingLeft(this IContainer c, float v, Unit unit = Unit.Point) => Pad(c, v, 0, 0, 0, unit);
    public static IContainer PaddingRight(this IContainer c, float v, Unit unit = Unit.Point) => Pad(c, 0, 0, v, 0, unit);
    public static IContainer PaddingVertical(this IContainer c, float v, Unit unit = Unit.Point) => Pad(c, 0, v, 0, v, unit);
    public static IContainer PaddingHorizontal(this IContainer c, float v, Unit unit = Unit.Point) => Pad(c, v, 0, v, 0, unit);

    public static IContainer Width(this IContainer c, float v, Unit unit = Unit.Point) =>
        c.Put(new Constrain { MinWidth = v.Points(unit), MaxWidth = v.Points(unit) });

    public static IContainer Height(this IContainer c, float v, Unit unit = Unit.Point) =>
        c.Put(new Constrain { MinHeight = v.Points(unit), MaxHeight = v.Points(unit) });

    public static IContainer OffsetX(this IContainer c, float v, Unit unit = Unit.Point) => c.Put(new Translate { X = v.Points(unit) });
    public static IContainer OffsetY(this IContainer c, float v, Unit unit = Unit.Point) => c.Put(new Translate { Y = v.Points(unit) });

    public static IContainer Background(this IContainer c, string color) => c.Put(new Background { Color = SKColor.Parse(color) });

    private static IContainer Edge(IContainer c, float left, float top, float right, float bottom) =>
        c.Put(new Border { Left = left, Top = top, Right = right, Bottom = bottom });

    public static IContainer Border(this IContainer c, float v) => Edge(c, v, v, v, v);
    public static IContainer BorderTop(this IContainer c, float v) => Edge(c, 0, v, 0, 0);
    public static IContainer BorderBottom(this IContainer c, float v) => Edge(c, 0, 0, 0, v);
    public static IContainer BorderLeft(this IContainer c, float v) => Edge(c, v, 0, 0, 0);
    public static IContainer BorderRight(this IContainer c, float v) => Edge(c, 0, 0, v, 0);

    public static IContainer BorderColor(this IContainer c, string color)
    {
        // When the container is not a Border, this stub drops the color and returns the container
        // unchanged. QuestPDF instead adds a border element to carry the color.
        if (c is Border border) border.Color = SKColor.Parse(color);
        return c;
    }

    private static IContainer Aligned(IContainer c, float horizontal, float vertical)
    {
        var align = c as Align ?? c.Put(new Align());
        if (horizontal >= 0) align.Horizontal = horizontal;
        if (vertical >= 0) align.Vertical = vertical;
        return align;
    }

    public static IContainer AlignLeft(this IContainer c) => Aligned(c, 0, -1);
    public static IContainer AlignCenter(this IContainer c) => Aligned(c, 0.5f, -1);
    public static IContainer AlignRight(this IContainer c) => Aligned(c, 1, -1);
    public static IContainer AlignTop(this IContainer c) => Aligned(c, -1, 0);
    public static IContainer AlignMiddle(this IContainer c) => Aligned(c, -1, 0.5f);
    public static IContainer AlignBottom(this IContainer c) => Aligned(c, -1, 1);

    public static IContainer Extend(this IContainer c) => c.Put(new Extend());
    public static IContainer ScaleToFit(this IContainer c) => c.Put(new ScaleToFit());
    public static IContainer ShowEntire(this IContainer c) => c.Put(new ShowEntire());
    public static IContainer Unconstrained(this IContainer c) => c.Put(new Unconstrained());
    public static IContainer RotateLayoutClockwise(this IContainer c) => c.Put(new Rotate { Turns = 1 });
    public static IContainer RotateLayoutCounterclockwise(this IContainer c) => c.Put(new Rotate { Turns = -1 });
    public static IContainer FlipOver(this IContainer c) => c.Put(new Rotate { Turns = 2 });

    public static void Element(this IContainer c, Action<IContainer> handler) => handler(c);

    public static void Column(this IContainer c, Action<ColumnDescriptor> handler)
    {
        var column = new ColumnDescriptor();
        handler(column);
        c.Put(column.Column);
    }

    public static void Row(this IContainer c, Action<RowDescriptor> handler)
    {
        var row = new RowDescriptor();
        handler(row);
        c.Put(row.Row);
    }

    public static void Table(this IContainer c, Action<TableDescriptor> handler)
    {
        var table = new TableDescriptor();
        handler(table);
        c.Put(table.Table);
    }

    public static void Layers(this IContainer c, Action<LayersDescriptor> handler)
    {
        var layers = new LayersDescriptor();
        handler(layers);
        c.Put(layers.Layers);
    }

    public static TextBlockDescriptor Text(this IContainer c, string? text)
    {
        var block = new TextBlock();
        block.Spans.Add(new TextSpan { Text = text });
        return new TextBlockDescriptor(c.Put(block));
    }

    public static void Text(this IContainer c, Action<TextDescriptor> handler)
    {
        var text = new TextDescriptor();
        handler(text);
        c.Put(text.Block);
    }

    public static ImageDescriptor Image(this IContainer c, byte[] png)
    {
        c.Put(new Bitmap(png));
        return new ImageDescriptor();
    }

    public static ImageDescriptor Svg(this IContainer c, string svg)
    {
        c.Put(new Vector(svg));
        return new ImageDescriptor();
    }
}
