/*
 * Checks a picked logo file and turns it into a fitted PNG. Load limits the file size and reads
 * the bytes. FromBytes rejects SVG and anything that does not start like a PNG or JPEG, then
 * decodes the first frame. ToRgb flattens that frame to RGB, and FromBytes scales it within
 * 576x384, re-encodes it and lets ReceiptLogoRules.Accept give the result. Rejections made here
 * return null with a readable message in problem; exceptions outside the caught types propagate.
 */
using System.IO;
using System.Windows.Media.Imaging;
using PriveLio.Contracts;
using BitmapDecoder = System.Windows.Media.Imaging.BitmapDecoder;

namespace PriveLio.Desktop.Services;

/// <summary>Turns the file a shopkeeper picked into the PNG a store's logo is made of.</summary>
/// <remarks>PNG and JPG files of at most 5 MB are accepted; the decoded image is fitted within
/// 576x384 and checked by <see cref="ReceiptLogoRules.Accept"/>.</remarks>
public static class LogoFiles
{
    /// <summary>Reads and prepares a logo file; null, with <paramref name="problem"/> set, when it
    /// cannot be used.</summary>
    public static (byte[] Png, RgbImage? CutSource)? Load(string path, out string? problem)
    {
        byte[] bytes;
        try
        {
            var length = new FileInfo(path).Length;
            // The size is checked before reading, so an oversized file is never loaded; 6291456
            // bytes reports as 6.0 MB.
            if (length > 5 * 1024 * 1024)
            {
                problem = $"That file is {length / 1024.0 / 1024:0.0} MB. Choose an image of at most " +
                          "5 MB.";
                return null;
            }

            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            problem = "The file could not be opened: " + ex.Message;
            return null;
        }

        return FromBytes(bytes, out problem);
    }

    // JPEG's start-of-image marker.
    private static readonly byte[] JpegStart = [0xFF, 0xD8, 0xFF];

    /// <summary>Prepares already-read image bytes (PNG or JPG).</summary>
    public static (byte[] Png, RgbImage? CutSource)? FromBytes(byte[] bytes, out string? problem)
    {
        if (ReceiptLogoRules.LooksLikeSvg(bytes))
        {
            problem = "An SVG is not accepted as a logo. Choose a PNG or JPG image.";
            return null;
        }

        var png = Png.IsPng(bytes);
        // Needs more than three bytes, so a file holding only the marker is not treated as JPEG.
        var jpeg = bytes.Length > JpegStart.Length && bytes.AsSpan(0, JpegStart.Length).SequenceEqual(JpegStart);
        if (!png && !jpeg)
        {
            problem = "Choose a PNG or JPG image.";
            return null;
        }

        RgbImage image;
        try
        {
            using var stream = new MemoryStream(bytes);
            // An input that passed the checks but is not a PNG must be a JPEG, so it gets the JPEG
            // decoder.
            BitmapDecoder decoder = !png
                ? new JpegBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad)
                : new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            image = ToRgb(decoder.Frames[0]);
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or InvalidOperationException
            or ArgumentException or OverflowException or System.Runtime.InteropServices.COMException or OutOfMemoryException)
        {
            problem = "That image could not be read. Save it again as a PNG or JPG and choose it once more.";
            return null;
        }

        return ReceiptLogoRules.Accept(Png.Encode(image.FitWithin(576, 384)), out problem);
    }

    /// <summary>Decoded pixels as RGB, composited over white.</summary>
    public static RgbImage ToRgb(BitmapSource source)
    {
        // Oversized dimensions throw instead of allocating huge pixel buffers.
        if (source.PixelWidth > 8192 || source.PixelHeight > 8192)
            throw new NotSupportedException("The image is too large.");

        var bgra = new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int width = bgra.PixelWidth, height = bgra.PixelHeight;
        var buffer = new byte[width * height * 4];
        bgra.CopyPixels(buffer, width * 4, 0);
        var rgb = new byte[width * height * 3];
        // The converted buffer is laid out B, G, R, A per pixel, so the channels are read in
        // reverse into R, G, B.
        for (int p = 0, r = 0; p < buffer.Length; p += 4, r += 3)
        {
            int alpha = buffer[p + 3];
            // Blends each channel over white with rounding: alpha 255 keeps the channel, alpha 0
            // gives (65025+127)/255 = 255, and black at alpha 128 gives 32512/255 = 127.
            rgb[r] = (byte)((buffer[p + 2] * alpha + 255 * (255 - alpha) + 127) / 255);
            rgb[r + 1] = (byte)((buffer[p + 1] * alpha + 255 * (255 - alpha) + 127) / 255);
            rgb[r + 2] = (byte)((buffer[p] * alpha + 255 * (255 - alpha) + 127) / 255);
        }
        return new RgbImage(width, height, rgb);
    }
}
