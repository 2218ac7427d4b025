namespace PriveLio.Printing;

using PriveLio.Contracts;

/// <summary>
/// A picture for a receipt — a barcode, a QR code, or the shop's logo. The barcode is
/// Code 128; the QR code takes whatever text it is given.
///
/// Draws straight to a monochrome raster as wide as the paper, so it is testable by
/// the dots it produces.
/// </summary>
public sealed record ReceiptGraphic(GraphicKind Kind, string Data, RgbImage? Image = null)
{
    /// <summary>How tall a barcode is, in dots — high enough for a phone to read it off a receipt.</summary>
    public const int BarcodeHeight = 80;

    /// <summary>What a printer that cannot draw it puts in the picture's place.</summary>
    public string Placeholder => Kind switch
    {
        GraphicKind.Qr => "[QR code]",
        GraphicKind.Logo => "[logo]",
        _ => "[barcode]",
    };

    /// <summary>The picture in monochrome, exactly <paramref name="paperDots"/> wide — centered.</summary>
    public MonochromeImage Render(int paperDots)
    {
        if (Kind == GraphicKind.Logo)
            // The shop's own mark, where it has one — blank where it doesn't,
            // so a receipt prints either way.
            return Image is { } logo ? LogoRaster.Render(logo, paperDots)
                : MonochromeImage.Pack(paperDots, 1, (_, _) => false);
        if (Kind == GraphicKind.Qr)
        {
            var code = QrCode.Encode(Data);
            // Six dots a module on wide paper, five on narrow, shrunk only as far
            // as the width needs.
            var scale = Math.Max(1, Math.Min(paperDots >= 576 ? 6 : 5, paperDots / (code.Size + 8)));
            var symbol = code.ToImage(scale, 4); // quiet zone included
            var side = (code.Size + 8) * scale;
            var left = Math.Max(0, (paperDots - side) / 2);
            return MonochromeImage.Pack(paperDots, symbol.Height, (x, y) =>
                x >= left && x - left < side && symbol.IsBlack(x - left, y));
        }
        var modules = Barcodes.Code128(Data);
        var width = Math.Max(1, Math.Min(3, paperDots / modules.Length));
        var start = Math.Max(0, (paperDots - modules.Length * width) / 2);
        return MonochromeImage.Pack(paperDots, BarcodeHeight, (x, _) =>
        {
            var module = (x - start) / width;
            return x >= start && module < modules.Length && modules[module];
        });
    }
}
