namespace PriveLio.Domain.Catalog;

/// <summary>GS1 barcode rules: check digits, the in-store range and the forms one GTIN is written in.</summary>
public static class Barcodes
{
    public static bool IsValidEan13(string code) => code.Length == 13 && CheckDigitOk(code);
    public static bool IsValidEan8(string code) => code.Length == 8 && CheckDigitOk(code);
    public static bool IsValidUpcA(string code) => code.Length == 12 && CheckDigitOk(code);
    public static bool IsValidGtin14(string code) => code.Length == 14 && CheckDigitOk(code);

    /// <summary>EAN-13 numbers 20–29 are kept for codes a shop makes itself.</summary>
    public static bool IsInStore(string code) => code.Length == 13 && code[0] == '2' && code.All(char.IsAsciiDigit);

    public static BarcodeKind Classify(string code)
    {
        if (code.Length is not (8 or 12 or 13) || !code.All(char.IsAsciiDigit)) return BarcodeKind.Vendor;
        if (!CheckDigitOk(code)) return BarcodeKind.BadCheckDigit;
        return code.Length switch
        {
            8 => BarcodeKind.Ean8,
            12 => BarcodeKind.Upc,
            _ => IsInStore(code) ? BarcodeKind.Internal : BarcodeKind.Ean13,
        };
    }

    /// <summary>The GTIN-14, -13, -12 and -8 forms of a valid GTIN; null when the code is none.</summary>
    public static IReadOnlyList<string>? GtinForms(string code)
    {
        code = code.Trim();
        if (code.Length is not (8 or 12 or 13 or 14) || !CheckDigitOk(code)) return null;
        var g14 = code.PadLeft(14, '0');
        var forms = new List<string> { g14 };
        foreach (var length in new[] { 13, 12, 8 })
            if (g14[..(14 - length)].All(c => c == '0')) forms.Add(g14[(14 - length)..]);
        return forms;
    }

    private static bool CheckDigitOk(string code)
    {
        if (code.Length < 2 || !code.All(char.IsAsciiDigit)) return false;
        var sum = 0;
        for (int i = code.Length - 2, weight = 3; i >= 0; i--, weight = 4 - weight)
            sum += (code[i] - '0') * weight;
        return (10 - sum % 10) % 10 == code[^1] - '0';
    }
}
