using System.Security.Cryptography;
using System.Text;

namespace PriveLio.Contracts;

/// <summary>What a receipt logo must be: one rule for the till that prepares it and the store that keeps it.</summary>
public static class ReceiptLogoRules
{
    public const int MaxWidth = 576;
    public const int MaxHeight = 384;

    /// <summary>The PNG and its pixels when it can be the logo; null, with <paramref name="problem"/> set, when not.</summary>
    public static (byte[] Png, RgbImage Image)? Accept(byte[] png, out string? problem)
    {
        RgbImage image;
        try
        {
            image = Png.Decode(png);
        }
        catch (Exception e) when (e is FormatException or InvalidDataException or ArgumentException or EndOfStreamException or IndexOutOfRangeException)
        {
            problem = "The logo could not be read as a PNG image. Choose the image again.";
            return null;
        }
        if (image.Width > MaxWidth || image.Height > MaxHeight)
        {
            problem = $"The logo is {image.Width} x {image.Height} pixels: keep it within {MaxWidth} x {MaxHeight}.";
            return null;
        }
        problem = null;
        return (png, image);
    }

    /// <summary>The logo's identity: SHA-256 of its PNG bytes, in lowercase hex.</summary>
    public static string Hash(byte[] png) => Convert.ToHexStringLower(SHA256.HashData(png));

    /// <summary>True for an SVG file (XML text), which is not taken as a logo.</summary>
    public static bool LooksLikeSvg(byte[] bytes)
    {
        var head = Encoding.UTF8.GetString(bytes, 0, Math.Min(bytes.Length, 512)).TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        return head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase)
            || (head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) && head.Contains("<svg", StringComparison.OrdinalIgnoreCase));
    }
}
