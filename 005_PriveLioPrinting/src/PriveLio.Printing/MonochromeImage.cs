namespace PriveLio.Printing;

/// <summary>
/// A 1-bit picture packed row by row, the leftmost dot in the top bit of each byte, 1 for black, each row
/// padded to whole bytes: the layout ZPL's ^GFA and ESC/POS raster take as they are.
/// </summary>
public sealed class MonochromeImage
{
    private MonochromeImage(int width, int height, byte[] bits)
    {
        Width = width;
        Height = height;
        Bits = bits;
    }

    public int Width { get; }

    public int Height { get; }

    public int BytesPerRow => (Width + 7) / 8;

    public byte[] Bits { get; }

    public static MonochromeImage Pack(int width, int height, Func<int, int, bool> black)
    {
        if (width < 1 || height < 1) throw new ArgumentOutOfRangeException(nameof(width), "An image is at least one dot each way.");
        var row = (width + 7) / 8;
        var bits = new byte[row * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                if (black(x, y)) bits[y * row + x / 8] |= (byte)(0x80 >> (x % 8));
        return new MonochromeImage(width, height, bits);
    }

    public bool IsBlack(int x, int y) => (Bits[y * BytesPerRow + x / 8] & (0x80 >> (x % 8))) != 0;

    /// <summary>The image without the blank rows at its bottom (one row stays).</summary>
    public MonochromeImage TrimBottom()
    {
        var height = Height;
        while (height > 1 && Bits.AsSpan((height - 1) * BytesPerRow, BytesPerRow).IndexOfAnyExcept((byte)0) < 0) height--;
        return height == Height ? this : new MonochromeImage(Width, height, Bits[..(height * BytesPerRow)]);
    }
}
