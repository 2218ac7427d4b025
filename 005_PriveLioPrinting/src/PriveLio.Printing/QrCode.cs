using QRCoder;

namespace PriveLio.Printing;

/// <summary>A QR code (error correction M), its modules without the quiet zone.</summary>
public sealed class QrCode
{
    private const int Quiet = 4;    // QRCoder's matrix carries the 4-module quiet zone
    private readonly QRCodeData _data;

    private QrCode(QRCodeData data) => _data = data;

    public int Size => _data.ModuleMatrix.Count - 2 * Quiet;

    public static QrCode Encode(string text)
    {
        using var generator = new QRCodeGenerator();
        return new QrCode(generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M));
    }

    public bool IsDark(int x, int y) => _data.ModuleMatrix[y + Quiet][x + Quiet];

    /// <summary>The code as dots: <paramref name="scale"/> dots a module, with <paramref name="quiet"/> blank modules around.</summary>
    public MonochromeImage ToImage(int scale, int quiet)
    {
        var side = (Size + 2 * quiet) * scale;
        return MonochromeImage.Pack(side, side, (x, y) =>
        {
            int mx = x / scale - quiet, my = y / scale - quiet;
            return mx >= 0 && my >= 0 && mx < Size && my < Size && IsDark(mx, my);
        });
    }
}
