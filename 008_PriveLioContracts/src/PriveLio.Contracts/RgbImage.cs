namespace PriveLio.Contracts;

/// <summary>
/// A decoded bitmap: three bytes to a pixel, left to right and top to bottom, and the
/// measurements and reductions the photo-search work is done in. Deliberately not a
/// <c>BitmapSource</c>, so the matcher is testable where neither the capture pipeline's decoder
/// nor WPF is there.
/// </summary>
public sealed class RgbImage(int width, int height, byte[] pixels)
{
    public int Width { get; } = width is > 0 ? width : throw new ArgumentOutOfRangeException(nameof(width),
        "An image needs a width and a height.");
    public int Height { get; } = height is > 0 ? height : throw new ArgumentOutOfRangeException(nameof(width),
        "An image needs a width and a height.");
    public byte[] Pixels { get; } = pixels.Length == width * height * 3
        ? pixels : throw new ArgumentException("The pixel buffer does not match the image size.", nameof(pixels));

    public int Luma(int x, int y)
    {
        var p = (y * Width + x) * 3;
        return (Pixels[p] * 299 + Pixels[p + 1] * 587 + Pixels[p + 2] * 114 + 500) / 1000;
    }

    /// <summary>
    /// Scales the image down to fit within the given box, keeping its proportions, by averaging
    /// the source pixels behind each new pixel. An image that already fits is returned as it is;
    /// nothing is scaled up.
    /// </summary>
    public RgbImage FitWithin(int maxWidth, int maxHeight)
    {
        if (Width <= maxWidth && Height <= maxHeight) return this;
        var widthLimited = (long)Width * maxHeight >= (long)Height * maxWidth;
        var width = widthLimited ? maxWidth : Math.Max(1, (int)((long)Width * maxHeight / Height));
        var height = widthLimited ? Math.Max(1, (int)((long)Height * maxWidth / Width)) : maxHeight;
        var pixels = new byte[width * height * 3];
        for (var y = 0; y < height; y++)
        {
            var srcY = y * Height / height;
            var srcBottom = Math.Max(srcY + 1, (y + 1) * Height / height);
            for (var x = 0; x < width; x++)
            {
                var srcX = x * Width / width;
                var srcRight = Math.Max(srcX + 1, (x + 1) * Width / width);
                long r = 0, g = 0, b = 0;
                for (var sy = srcY; sy < srcBottom; sy++)
                for (var sx = srcX; sx < srcRight; sx++)
                {
                    var p = (sy * Width + sx) * 3;
                    r += Pixels[p]; g += Pixels[p + 1]; b += Pixels[p + 2];
                }
                var count = (srcBottom - srcY) * (srcRight - srcX);
                var d = (y * width + x) * 3;
                pixels[d] = (byte)((r + count / 2) / count);
                pixels[d + 1] = (byte)((g + count / 2) / count);
                pixels[d + 2] = (byte)((b + count / 2) / count);
            }
        }
        return new RgbImage(width, height, pixels);
    }
}
