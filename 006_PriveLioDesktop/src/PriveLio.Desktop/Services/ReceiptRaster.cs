using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PriveLio.Printing;

namespace PriveLio.Desktop.Services;

/// <summary>
/// Receipt → 1-bit image by rendering the same <see cref="ReceiptVisual"/> offscreen. Desktop only.
/// </summary>
public static class ReceiptRaster
{
    public const int UrduThreshold = 176;

    public static MonochromeImage Render(ReceiptDocument doc, PrinterProfile profile)
    {
        var dots = EscPosRaster.DotsWidth(profile);
        var visual = ReceiptVisual.Build(doc, profile.Columns, dots, dots);
        var rtl = doc.RightToLeft || doc.Rows.Any(r => ReceiptText.HasRightToLeft(r.Left) || ReceiptText.HasRightToLeft(r.Right) || ReceiptText.HasRightToLeft(r.Detail));
        // ClearType renders subpixel color — over white that reads dark (Latin fringing).
        // Latin renders aliased; right-to-left text renders grayscale so that Nastaliq
        // glyphs still connect.
        TextOptions.SetTextRenderingMode(visual, rtl ? TextRenderingMode.Grayscale : TextRenderingMode.Aliased);
        visual.Measure(new Size(dots, double.PositiveInfinity));
        visual.Arrange(new Rect(visual.DesiredSize));

        var height = Math.Max(1, (int)Math.Ceiling(visual.DesiredSize.Height));
        var bitmap = new RenderTargetBitmap(dots, height, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(visual);
        var pixels = new byte[dots * height * 4];
        bitmap.CopyPixels(pixels, dots * 4, 0);

        // Latin keeps a darker cut for thin glyph stems. Urdu needs the strict thin cut:
        // any bolding reads as double-dark ligature seams.
        var darkBelow = rtl ? UrduThreshold : 150;
        return MonochromeImage.Pack(dots, height, (x, y) =>
        {
            var i = (y * dots + x) * 4;
            var lum = 0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2];
            return pixels[i + 3] > 127 && lum < darkBelow;
        }).TrimBottom();
    }
}
