namespace PriveLio.Domain.Catalog;

public enum BarcodeKind
{
    Ean13 = 2,
    Upc = 3,
    Internal = 4,
    Vendor = 5,
    Ean8 = 6,
    /// <summary>Looks like an EAN/UPC, but its check digit is wrong.</summary>
    BadCheckDigit = 7,
}
