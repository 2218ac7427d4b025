namespace PriveLio.Printing;

/// <summary>Pictures for ESC/POS printers, as raster bit images (<c>GS v 0</c>).</summary>
public static class EscPosRaster
{
    private const int BandRows = 256;

    /// <summary>How many dots wide a picture prints: the text block, inside the margins, in whole bytes.</summary>
    public static int DotsWidth(PrinterProfile profile)
    {
        var paper = PrinterProfile.PaperDots(profile.Width);
        var area = profile.LeftMarginDots <= 0 && profile.RightMarginDots <= 0
            ? paper
            : Math.Max(144, paper - Math.Max(0, profile.LeftMarginDots) - Math.Max(0, profile.RightMarginDots));
        return Math.Min(area, profile.Columns * PrinterProfile.CharDots) / 8 * 8;
    }

    /// <summary>Adds the picture, in bands a printer's buffer takes.</summary>
    public static void AppendImage(List<byte> bytes, MonochromeImage image)
    {
        var row = image.BytesPerRow;
        for (var top = 0; top < image.Height; top += BandRows)
        {
            var rows = Math.Min(BandRows, image.Height - top);
            bytes.AddRange([0x1D, 0x76, 0x30, 0x00, (byte)(row & 0xFF), (byte)(row >> 8), (byte)(rows & 0xFF), (byte)(rows >> 8)]);
            bytes.AddRange(image.Bits.AsSpan(top * row, rows * row).ToArray());
        }
    }

    /// <summary>A whole receipt drawn as one picture, 1–3 copies; the drawer opens once, on the first.</summary>
    public static byte[] EncodeCopies(MonochromeImage image, PrinterProfile profile, bool openDrawer, int copies)
    {
        var bytes = new List<byte>(image.Bits.Length * 2 + 64);
        for (var copy = 0; copy < Math.Clamp(copies, 1, 3); copy++)
        {
            bytes.AddRange([0x1B, 0x40]);
            bytes.AddRange(EscPosEncoder.Margins(profile));
            AppendImage(bytes, image);
            bytes.AddRange([0x1B, 0x64, (byte)profile.FeedLinesBeforeCut]);
            if (profile.HasCutter) bytes.AddRange([0x1D, 0x56, 0x42, 0x00]);
            if (copy == 0 && openDrawer && profile.HasDrawer) bytes.AddRange([0x1B, 0x70, 0x00, 0x19, 0xFA]);
        }
        return bytes.ToArray();
    }
}
