namespace PriveLio.Domain.Catalog;

/// <summary>GTIN barcodes: their check digit, what kind a code is, and the other lengths one number is written in.</summary>
public static class Barcodes
{
    public static bool IsValidEan13(string code) => Valid(code, 13);
    public static bool IsValidEan8(string code) => Valid(code, 8);
    public static bool IsValidUpcA(string code) => Valid(code, 12);
    public static bool IsValidGtin14(string code) => Valid(code, 14);

    /// <summary>A GTIN with a wrong check digit is told apart, so it can be refused rather than stored.</summary>
    public static BarcodeKind Classify(string code)
    {
        if (!Digits(code) || code.Length is not (8 or 12 or 13 or 14)) return BarcodeKind.Vendor;
        if (!Valid(code, code.Length)) return BarcodeKind.BadCheckDigit;
        return code.Length switch { 8 => BarcodeKind.Ean8, 12 => BarcodeKind.Upc, 13 => BarcodeKind.Ean13, _ => BarcodeKind.Vendor };
    }

    /// <summary>A number a shop gives out itself (GS1 prefix 2): another shop may use it for another item.</summary>
    public static bool IsInStore(string code) => Digits(code) && code.Length is 8 or 12 or 13 && code[0] == '2';

    /// <summary>The same GTIN written as 14, 13 and 12 digits, without the form given; null when it is no GTIN.</summary>
    public static IReadOnlyList<string>? GtinForms(string code)
    {
        if (!Digits(code) || code.Length is not (12 or 13 or 14)) return null;
        var full = code.PadLeft(14, '0');
        return new[] { full, full[1..], full[2..] }
            .Where(f => f != code && (f.Length == 14 || full[..(14 - f.Length)].All(c => c == '0')))
            .Distinct().ToList();
    }

    private static bool Digits(string code) => code.Length > 0 && code.All(char.IsAsciiDigit);

    private static bool Valid(string code, int length)
    {
        if (code.Length != length || !Digits(code)) return false;
        var sum = 0;
        for (var i = 0; i < length - 1; i++)
            sum += (code[length - 2 - i] - '0') * (i % 2 == 0 ? 3 : 1);
        return (10 - sum % 10) % 10 == code[^1] - '0';
    }
}
