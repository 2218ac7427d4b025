using PriveLio.Contracts;

namespace PriveLio.Printing;

/// <summary>The shop's logo for a receipt: fitted to the paper, centered, dithered to dots.</summary>
public static class LogoRaster
{
    // Bayer 4×4 thresholds, so greys print as even dot patterns.
    private static readonly int[] Bayer = [0, 8, 2, 10, 12, 4, 14, 6, 3, 11, 1, 9, 15, 7, 13, 5];

    public static MonochromeImage Render(RgbImage logo, int paperDots)
    {
        var fitted = logo.FitWithin(paperDots, logo.Height);
        var left = (paperDots - fitted.Width) / 2;
        return MonochromeImage.Pack(paperDots, fitted.Height, (x, y) =>
            x >= left && x - left < fitted.Width
            && fitted.Luma(x - left, y) * 16 < (Bayer[(y % 4) * 4 + x % 4] + 1) * 255);
    }
}
