using PriveLio.Desktop.Services;
using PriveLio.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PriveLio.Desktop.Controls;

/// <summary>
/// Draws one <see cref="RenderedLine"/> of a printed receipt the way the printer makes it: columns held to a
/// fixed advance, and a logo or a barcode where it would print one.
/// </summary>
/// <remarks>
/// The ink takes the brush resource in scope, so the same view reads near-black on white and near-white on a
/// dark row without the caller choosing between two controls.
/// </remarks>
public sealed class ReceiptLineView : ContentControl
{
    public static readonly DependencyProperty LineProperty =
        DependencyProperty.Register(nameof(Line), typeof(RenderedLine), typeof(ReceiptLineView),
            new PropertyMetadata(null, (d, _) => ((ReceiptLineView)d).Build()));

    public const double FontSizeOnScreen = 11.5;

    /// <summary>The style resolved last, shared by every view. It is built again only when the ink brush in scope
    /// changes, as it does when the theme changes.</summary>
    private static ReceiptLineStyle? _style;

    public ReceiptLineView()
    {
        Focusable = false;
        IsTabStop = false;
    }

    public RenderedLine? Line
    {
        get => (RenderedLine?)GetValue(LineProperty);
        set => SetValue(LineProperty, value);
    }

    private ReceiptLineStyle ScreenStyle()
    {
        var ink = TryFindResource("Ink900Brush") as Brush ?? Brushes.Black;
        if (_style is null || !ReferenceEquals(_style.Ink, ink))
        {
            _style = ReceiptLineStyle.For(TryFindResource("MonoFont") as FontFamily ?? ReceiptFonts.Mono, FontSizeOnScreen, ink, false);
        }
        return _style;
    }

    private void Build()
    {
        var line = Line;
        if (line is null)
        {
            Content = null;
            return;
        }

        var style = ScreenStyle();
        if (line.Graphic is { } graphic)
        {
            Content = Symbol(graphic, line, style);
            return;
        }

        Content = ReceiptVisual.Line(line, style, style.CharWidth * Math.Max(line.Columns, 1));
    }

    /// <summary>The printed symbol at screen size. A logo is rastered at the width it will be printed at, so the
    /// preview matches the receipt.</summary>
    private static UIElement? Symbol(ReceiptGraphic graphic, RenderedLine line, ReceiptLineStyle style)
    {
        if (graphic.Kind != GraphicKind.Logo)
        {
            var image = new Image { Source = ReceiptImages.Preview(graphic), Stretch = Stretch.None, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 4, 0, 4) };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.NearestNeighbor);
            return image;
        }

        if (graphic.Image is not { } logo)
        {
            return null;
        }

        var width = line.Columns is > 0 and < 40 ? 384 : 576;
        var picture = new Image
        {
            Source = ReceiptImages.From(LogoRaster.Render(logo, width)),
            Stretch = Stretch.Uniform,
            Margin = new Thickness(0, 0, 0, 4)
        };
        if (line.Columns > 0)
        {
            picture.Width = style.CharWidth * line.Columns;
        }
        RenderOptions.SetBitmapScalingMode(picture, BitmapScalingMode.Fant);
        return picture;
    }
}
