/*
 * Converts between PNG bytes and RgbImage pixels, which are 3 bytes each, row by row. Decode walks
 * the chunks after the signature and collects the header, palette, transparency and every IDAT
 * body. It inflates only the bytes the rows need, undoes each row's filter against the row above,
 * and turns every pixel into RGB laid over white. Encode writes unfiltered rows into one IDAT
 * behind an 8-bit RGB header, and Chunk and Crc32 frame each chunk.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace PriveLio.Contracts;

/// <summary>
/// PNG in and out of <see cref="RgbImage"/>: decodes 8-bit greyscale, RGB, palette, grey+alpha and RGBA
/// images without interlacing (alpha laid over white), and writes 8-bit RGB.
/// </summary>
public static class Png
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    public static bool IsPng(byte[] bytes) => bytes.AsSpan().StartsWith(Signature);

    public static RgbImage Decode(byte[] png)
    {
        if (!IsPng(png)) throw new FormatException("Not a PNG file.");
        int width = 0, height = 0, type = 0, depth = 0;
        byte[] palette = [], transparency = [];
        using var data = new MemoryStream();
        // A chunk is a 4-byte length, a 4-byte type, the body and a 4-byte CRC, hence the step of
        // 12 + length. The CRC is not read, unknown chunks are passed over, and fewer than 8 bytes
        // left end the loop.
        for (var at = 8; at + 8 <= png.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            var kind = System.Text.Encoding.ASCII.GetString(png, at + 4, 4);
            // A length with its top bit set reads as negative and is refused like a chunk that
            // runs past the end.
            if (length < 0 || at + 12 + length > png.Length) throw new FormatException("The PNG file is cut short.");
            var body = png.AsSpan(at + 8, length);
            switch (kind)
            {
                case "IHDR":
                    (width, height, depth, type) = (BinaryPrimitives.ReadInt32BigEndian(body), BinaryPrimitives.ReadInt32BigEndian(body[4..]), body[8], body[9]);
                    // body[8] is the bit depth, body[9] the colour type and body[12] the interlace
                    // method. A file with no IHDR keeps zeros and decodes to a 0 x 0 image.
                    if (depth != 8 || body[12] != 0 || type is not (0 or 2 or 3 or 4 or 6))
                        throw new FormatException("Only 8-bit PNG images without interlacing are read.");
                    break;
                case "PLTE": palette = body.ToArray(); break;
                case "tRNS": transparency = body.ToArray(); break;
                // Several IDAT chunks are joined in order into one zlib stream.
                case "IDAT": data.Write(body); break;
            }
            at += 12 + length;
        }
        // Bytes per pixel: a palette image stores one index, and grey+alpha stores two.
        var channels = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
        // Sizes are multiplied as long, so a header of 100000 x 100000 is refused instead of
        // overflowing int.
        if (width < 0 || height < 0 || ((long)width * channels + 1) * height > Array.MaxLength || (long)width * height * 3 > Array.MaxLength)
            throw new FormatException("The PNG image is too large.");
        var stride = width * channels;
        // Each row is led by one filter byte, so 10 RGB pixels by 4 rows need (30 + 1) x 4 = 124
        // bytes.
        var expected = (stride + 1) * height;
        using var inflated = new MemoryStream();
        data.Position = 0;
        using (var z = new ZLibStream(data, CompressionMode.Decompress))
        {
            var chunk = new byte[81920];
            // Reading stops at expected bytes, so any surplus inflated data is ignored.
            for (int n; inflated.Length < expected && (n = z.Read(chunk, 0, (int)Math.Min(chunk.Length, expected - inflated.Length))) > 0;)
                inflated.Write(chunk, 0, n);
        }
        if (inflated.Length < expected) throw new FormatException("The PNG file is cut short.");
        // GetBuffer avoids a copy, and only its first expected bytes are read.
        var raw = inflated.GetBuffer();

        var pixels = new byte[width * height * 3];
        // The zeroed buffer stands for the row above the first row.
        var previous = new byte[stride];
        var line = new byte[stride];
        for (var y = 0; y < height; y++)
        {
            var filter = raw[y * (stride + 1)];
            raw.AsSpan(y * (stride + 1) + 1, stride).CopyTo(line);
            for (var i = 0; i < stride; i++)
            {
                // a is the byte one pixel to the left in the already rebuilt line, b the byte
                // above and c the byte above-left. Bytes before the first pixel count as 0.
                int a = i >= channels ? line[i - channels] : 0, b = previous[i], c = i >= channels ? previous[i - channels] : 0;
                // Sums wrap modulo 256 through the byte cast. Filter 0 and unknown filter bytes
                // add nothing.
                line[i] += filter switch
                {
                    1 => (byte)a,
                    2 => (byte)b,
                    3 => (byte)((a + b) / 2),
                    4 => (byte)Paeth(a, b, c),
                    _ => 0,
                };
            }
            for (var x = 0; x < width; x++)
            {
                // A palette entry is 3 bytes at index x 3. The tRNS byte for that index, when
                // present, is its alpha, and otherwise the alpha is 255.
                var p = x * channels;
                (int r, int g, int bl, int alpha) = type switch
                {
                    0 => (line[p], line[p], line[p], 255),
                    2 => (line[p], line[p + 1], line[p + 2], 255),
                    3 => (palette[line[p] * 3], palette[line[p] * 3 + 1], palette[line[p] * 3 + 2], line[p] < transparency.Length ? transparency[line[p]] : 255),
                    4 => (line[p], line[p], line[p], line[p + 1]),
                    _ => (line[p], line[p + 1], line[p + 2], line[p + 3]),
                };
                var o = (y * width + x) * 3;
                // Blends over white: red 0 at alpha 128 gives (0 + 255 x 127) / 255 = 127.
                pixels[o] = (byte)((r * alpha + 255 * (255 - alpha)) / 255);
                pixels[o + 1] = (byte)((g * alpha + 255 * (255 - alpha)) / 255);
                pixels[o + 2] = (byte)((bl * alpha + 255 * (255 - alpha)) / 255);
            }
            (previous, line) = (line, previous);
        }
        return new RgbImage(width, height, pixels);
    }

    public static byte[] Encode(RgbImage image)
    {
        var stride = image.Width * 3;
        // leaveOpen keeps compressed readable after z is disposed, which finishes the zlib stream
        // before ToArray reads it.
        using var compressed = new MemoryStream();
        using (var z = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
            for (var y = 0; y < image.Height; y++)
            {
                // Filter type 0: the row is stored as it is.
                z.WriteByte(0);
                z.Write(image.Pixels, y * stride, stride);
            }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, image.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), image.Height);
        // Bit depth 8 and colour type 2 (RGB). The remaining bytes stay 0, meaning standard
        // compression, standard filtering and no interlace.
        header[8] = 8;
        header[9] = 2;
        using var png = new MemoryStream();
        png.Write(Signature);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", compressed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        // Returns whichever of left, above and upper-left is nearest to a + b - c, with ties going
        // to left, then above. For a 10, b 20, c 15, p is 15, so it returns c.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static void Chunk(Stream png, string kind, byte[] body)
    {
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, body.Length);
        png.Write(number);
        // The CRC covers the type and the body, not the length.
        var typed = System.Text.Encoding.ASCII.GetBytes(kind).Concat(body).ToArray();
        png.Write(typed);
        BinaryPrimitives.WriteUInt32BigEndian(number, Crc32(typed));
        png.Write(number);
    }

    private static uint Crc32(byte[] data)
    {
        // Standard CRC-32 done bit by bit: start from all ones, shift right and XOR in the
        // polynomial when the low bit is 1, then complement at the end.
        var crc = 0xFFFFFFFFu;
        foreach (var b in data)
        {
            crc ^= b;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        return ~crc;
    }
}
