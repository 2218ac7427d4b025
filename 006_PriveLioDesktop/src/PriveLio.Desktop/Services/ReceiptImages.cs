/*
 * Turns monochrome and RGB receipt images into frozen 96 DPI WPF bitmaps, including previews of
 * receipt graphics.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using PriveLio.Contracts;
using PriveLio.Printing;

namespace PriveLio.Desktop.Services;

public static class ReceiptImages
{
    public static BitmapSource From(MonochromeImage image)
    {
        // BlackWhite treats a 1 bit as white, so inverting makes set source bits show black.
        var bits = image.Bits.Select(b => (byte)~b).ToArray();
        var source = BitmapSource.Create(image.Width, image.Height, 96, 96,
            PixelFormats.BlackWhite, null, bits, image.BytesPerRow);
        // Freezing makes the bitmap immutable and usable from other threads.
        source.Freeze();
        return source;
    }

    public static BitmapSource Preview(ReceiptGraphic graphic) =>
        From(graphic.Kind == GraphicKind.Qr
            ? QrCode.Encode(graphic.Data).ToImage(3, 4)
            : graphic.Render(384));

    public static BitmapSource From(RgbImage image)
    {
        // Rgb24 uses 3 bytes per pixel, so this stride assumes unpadded rows.
        var source = BitmapSource.Create(image.Width, image.Height, 96, 96,
            PixelFormats.Rgb24, null, image.Pixels, image.Width * 3);
        source.Freeze();
        return source;
    }
}
