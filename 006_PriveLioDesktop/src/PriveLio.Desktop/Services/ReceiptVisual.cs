using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using PriveLio.Desktop.Controls;
using PriveLio.Printing;

namespace PriveLio.Desktop.Services;

/// <summary>
/// The receipt picture: laid out by <see cref="TextReceiptRenderer"/>, drawn line by line
/// in the mono face so every column lines up the way it does on paper, with the Urdu runs
/// inside it in the nastaliq face at their own larger size.
/// </summary>
public static class ReceiptVisual
{
    public static double PrintableMm(PaperWidth width) => width switch
    {
        PaperWidth.Mm58 => 48,
        PaperWidth.Mm76 => 64,
        _ => 72
    };

    /// <summary>The receipt as a panel: text lines in the mono face, and each picture
    /// (the logo, the QR) as an image across the receipt's width.</summary>
    public static FrameworkElement Build(ReceiptDocument doc, int columns, double width, int paperDots)
    {
        var lines = TextReceiptRenderer.Render(doc, columns);
        var panel = new StackPanel { Width = width, Background = Brushes.White };

        // Snap every glyph to a pixel so the columns stay sharp.
        TextOptions.SetTextFormattingMode(panel, TextFormattingMode.Display);

        var style = ReceiptLineStyle.Filling(ReceiptFonts.Mono, width, columns, Brushes.Black);
        foreach (var line in lines)
        {
            switch (line.Graphic)
            {
                case { } picture:
                    var image = picture.Render(paperDots);
                    var drawn = new Image
                    {
                        Source = ReceiptImages.From(image),
                        // Rendered at the paper's dots, scaled to the receipt's width.
                        Width = width,
                        Stretch = Stretch.Uniform
                    };
                    // NearestNeighbor is a per-dot scale: the modules and the logo's
                    // halftones stay as sharp as the ones the head itself is given.
                    RenderOptions.SetBitmapScalingMode(drawn, BitmapScalingMode.NearestNeighbor);
                    panel.Children.Add(drawn);
                    break;
                default:
                    panel.Children.Add(Line(line, style, width));
                    break;
            }
        }

        panel.Measure(new Size(width, double.PositiveInfinity));
        panel.Arrange(new Rect(panel.DesiredSize));
        return panel;
    }

    /// <summary>One line. Plain text is one mono run; a line in parts has a start and an
    /// end, placed at opposite edges of the line.</summary>
    public static FrameworkElement Line(RenderedLine line, ReceiptLineStyle style, double width)
    {
        if (!line.InParts)
        {
            var whole = Mono(PriveLio.Desktop.Controls.BidiText.Safe(line.Text), line, style);
            if (!style.Print && line.Emphasis == Emphasis.Strong)
                whole.Margin = new Thickness(0, 3, 0, 3);
            return whole;
        }

        var grid = new Grid { Width = width, FlowDirection = FlowDirection.LeftToRight };
        var indent = line.Indent * style.CharWidth;

        var rtl = line.Rtl ? HorizontalAlignment.Right : HorizontalAlignment.Left;
        var ltr = line.Rtl ? HorizontalAlignment.Left : HorizontalAlignment.Right;

        var start = line.Start.Length > 0 ? Part(line.Start, line, style) : null;
        var end = line.End.Length > 0 ? Part(line.End, line, style) : null;

        switch (line.Align)
        {
            case LineAlign.Center when start is not null:
                start.HorizontalAlignment = HorizontalAlignment.Center;
                break;
            case LineAlign.Right when end is not null:
                end.HorizontalAlignment = ltr;
                break;
            default:
                if (start is not null)
                {
                    start.HorizontalAlignment = rtl;
                    start.Margin = line.Rtl ? new Thickness(0, 0, indent, 0) : new Thickness(indent, 0, 0, 0);
                }
                if (end is not null)
                    end.HorizontalAlignment = ltr;
                break;
        }

        // The start part is narrowed to the room the end part leaves it; an end part on
        // its own is narrowed to the whole width.
        var gap = style.CharWidth;
        var startWidth = Measured(start);
        var endWidth = Measured(end);
        var room = width - (line.Align == LineAlign.Center ? 0 : indent) - (start is not null && end is not null ? endWidth + gap : 0);
        if (start is not null && startWidth > room && room > 0)
            Narrow(start, room / startWidth);
        else if (start is null && end is not null && endWidth > width)
            Narrow(end, width / endWidth);

        foreach (var part in new[] { start, end }.OfType<FrameworkElement>())
        {
            part.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(part);
        }

        if (grid.Children.Count == 0)
            grid.Children.Add(Mono(" ", line, style));
        return grid;
    }

    private static double Measured(FrameworkElement? element)
    {
        if (element is null) return 0;
        element.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return element.DesiredSize.Width;
    }

    /// <summary>Compresses a part horizontally, never below 40 %, keeping any vertical
    /// scale it already has.</summary>
    private static void Narrow(FrameworkElement element, double share)
    {
        var previous = (element.LayoutTransform as ScaleTransform)?.ScaleY ?? 1.0;
        var across = (element.LayoutTransform as ScaleTransform)?.ScaleX ?? 1.0;
        element.LayoutTransform = new ScaleTransform(across * Math.Max(0.4, share), previous);
    }

    private static TextBlock Mono(string text, RenderedLine line, ReceiptLineStyle style)
    {
        var block = new TextBlock
        {
            Text = text,
            FontFamily = style.Mono,
            FontSize = style.FontSize,
            FontWeight = line.Emphasis == Emphasis.None ? FontWeights.Normal : FontWeights.Bold,
            Foreground = style.Ink,
            TextWrapping = TextWrapping.NoWrap,
            FlowDirection = FlowDirection.LeftToRight
        };

        // Tall lines, and strong ones on paper, are stretched vertically, not widened.
        if (line.Tall || (style.Print && line.Emphasis == Emphasis.Strong))
            block.LayoutTransform = new ScaleTransform(1, style.Print ? ReceiptLineStyle.TallScale : ReceiptLineStyle.LargeScale);
        return block;
    }

    private static FrameworkElement Part(string text, RenderedLine line, ReceiptLineStyle style)
    {
        if (!ReceiptText.HasRightToLeft(text))
            return Mono(text, line, style);

        // Urdu is set at its own, larger size, measured against the mono text beside it.
        var multiplier = line.Tall || line.Emphasis == Emphasis.Strong
            ? ReceiptLineStyle.LargeScale : 1.0;
        var pitch = style.FontSize * multiplier;
        var height = style.FontSize * ReceiptFonts.UrduScale * multiplier;
        var weight = line.Emphasis == Emphasis.None ? FontWeights.Normal : FontWeights.Bold;

        var block = new TextBlock
        {
            FontFamily = style.Mono,
            FontSize = pitch,
            FontWeight = weight,
            Foreground = style.Ink,
            TextWrapping = TextWrapping.NoWrap,
            Language = ReceiptFonts.UrduLanguage,
            LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
            // Nastaliq's ligatures and marks reach far above and below the line, so the
            // line is given extra height and padding.
            LineHeight = Math.Ceiling(height * ReceiptFonts.UrduLineHeight),
            Padding = new Thickness(Math.Ceiling(height * ReceiptFonts.UrduSideRoom), Math.Ceiling(height * 0.1), Math.Ceiling(height * ReceiptFonts.UrduSideRoom), Math.Ceiling(height * 0.3)),
        };

        // A right-to-left line, or a part whose first letter is Urdu, flows right to left.
        var printed = (line.Rtl || StartsRightToLeft(text))
            ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        block.FlowDirection = printed;

        foreach (var (segment, urdu) in Runs(printed == FlowDirection.RightToLeft ? text : BidiText.Safe(text)))
        {
            Run run;
            if (urdu)
            {
                run = new Run(segment);
                run.FontFamily = ReceiptFonts.Urdu;
                run.FontSize = height;
                run.Language = ReceiptFonts.UrduLanguage;
            }
            else
            {
                run = new Run(segment);
            }
            block.Inlines.Add(run);
        }
        return block;
    }

    /// <summary>Whether a line reads right to left: its first Urdu letter comes before any
    /// English one. Punctuation and digits are neutral, so a slip that opens "#4218  گاهک: "
    /// stays right-to-left even without a language tag.</summary>
    public static bool StartsRightToLeft(string text)
    {
        // Decided by the first strong character of the line, not the first Urdu one.
        foreach (var c in text)
        {
            if (ReceiptText.IsRightToLeft(c))
                return true;
            if (char.IsLetter(c))
                return false;
        }
        return false;
    }

    /// <summary>Maximal runs of one script. Whitespace, non-spacing marks and format
    /// characters are neutral: marks stay with the run before them, and spaces between
    /// the scripts go to the non-Urdu run.</summary>
    internal static IEnumerable<(string Text, bool Urdu)> Runs(string text)
    {
        var start = 0;
        var urdu = (bool?)null;
        var strong = 0;

        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            bool? kind = ReceiptText.IsRightToLeft(c)
                ? true
                : char.IsWhiteSpace(c) ||
                  System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) is
                      System.Globalization.UnicodeCategory.NonSpacingMark
                      or System.Globalization.UnicodeCategory.Format ? null : false;
            if (kind is null)
            {
                // A mark extends the run it follows; a space does not.
                if (!char.IsWhiteSpace(c))
                    strong = i + 1;
                continue;
            }

            if (urdu is { } current && current != kind)
            {
                var cut = current ? strong : i;
                yield return (text[start..cut], current);
                start = cut;
            }
            urdu = kind;
            strong = i + 1;
        }

        if (start < text.Length)
            yield return (text[start..], urdu == true);
    }
}
