using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>How a mart builds the codes of its own items: the SKU prefix and
/// digits, what an own item's barcode is, the prefix of an own EAN-13, and
/// whether a barcode may repeat another item's.</summary>
public sealed record BarcodeRulesDto(
    /// <summary>The letters an own item's SKU starts with.</summary>
    string SkuPrefix,

    /// <summary>How many digits the number in an SKU is padded to.</summary>
    int SkuDigits,

    /// <summary>What an own item's barcode is: the SKU (<see cref="Sku"/>)
    /// or an EAN-13 (<see cref="Ean13"/>).</summary>
    string OwnBarcode,

    /// <summary>The prefix of an own item's EAN-13: "20" by default.</summary>
    string OwnBarcodePrefix,

    /// <summary>Whether a barcode may repeat another item's:
    /// <see cref="Allow"/> (the default) or <see cref="Refuse"/>.</summary>
    string Duplicates,

    int Version,

    /// <summary>The next own item number, when known.</summary>
    long? NextNumber = null,

    /// <summary>Previews of the next SKU and barcode, when known.</summary>
    string? NextSku = null,
    string? NextBarcode = null)
{
    /// <summary>The default SKU prefix.</summary>
    public const string DefaultSkuPrefix = "IT";

    /// <summary>The prefix of services and charges: not available as an SKU
    /// prefix.</summary>
    public const string NonStockPrefix = "NS";

    /// <summary>The SKU prefix caps at 6 letters or digits.</summary>
    public const int SkuPrefixMax = 6;

    /// <summary>The default SKU digits, and the range <see cref="SkuOf"/>
    /// keeps them in.</summary>
    public const int DefaultSkuDigits = 6;
    public const int MinSkuDigits = 4;
    public const int MaxSkuDigits = 8;

    /// <summary>The default own barcode: the SKU itself.</summary>
    public const string Sku = "sku";

    /// <summary>The other choice: an EAN-13 built from the prefix and the
    /// number (<see cref="EanOf"/>).</summary>
    public const string Ean13 = "ean13";

    /// <summary>The default EAN prefix of own items.</summary>
    public const string DefaultOwnBarcodePrefix = "20";

    /// <summary>The default duplicates choice: a barcode matching another
    /// item's is allowed.</summary>
    public const string Allow = "allow";

    /// <summary>The stricter choice: a barcode matching another item's is
    /// refused.</summary>
    public const string Refuse = "refuse";

    /// <summary>The largest number the 10-digit body of an own EAN-13
    /// holds.</summary>
    public const long MaxEanNumber = 9_999_999_999L;

    /// <summary>Options of the own barcode choice list.</summary>
    public static IReadOnlyList<string> OwnBarcodeChoices { get; } = [Sku, Ean13];

    /// <summary>Options of the duplicates choice list.</summary>
    public static IReadOnlyList<string> DuplicateChoices { get; } = [Allow, Refuse];

    /// <summary>The prefixes an own EAN-13 may use: 20-29.</summary>
    public static IReadOnlyList<string> OwnBarcodePrefixes { get; } =
        Enumerable.Range(20, 10).Select(n => n.ToString(CultureInfo.InvariantCulture)).ToList();

    /// <summary>A mart not yet holding rules: the defaults (SKU
    /// <c>IT</c>, 6 digits, SKU barcode, prefix <c>20</c>, allow, version 0).</summary>
    public static BarcodeRulesDto Default { get; } =
        new(DefaultSkuPrefix, DefaultSkuDigits, Sku, DefaultOwnBarcodePrefix, Allow, 0);

    /// <summary>The SKU prefix's reading: trimmed and upper-cased; blank reads
    /// as <c>null</c>.</summary>
    public static string? CleanSkuPrefix(string? typed) =>
        string.IsNullOrWhiteSpace(typed) ? null : typed.Trim().ToUpperInvariant();

    public static string? SkuPrefixProblem(string? typed)
    {
        var prefix = CleanSkuPrefix(typed);
        return prefix is null
            ? "Enter what a new item's code starts with, e.g. IT."
            : prefix.Length > SkuPrefixMax
                ? $"Keep it to {SkuPrefixMax} letters or digits."
                : !prefix.All(char.IsAsciiLetterOrDigit)
                    ? "Use English letters and digits only: the code is printed as a barcode."
                    : prefix == NonStockPrefix
                        ? "NS is the prefix of services and charges: choose another."
                        : null;
    }

    /// <summary>A mart number's stock keeping unit: the prefix, the mart code and
    /// the number padded to <paramref name="digits"/> (<c>IT-01-000042</c>).</summary>
    public static string SkuOf(string prefix, string branchCode, long number, int digits) =>
        $"{prefix}-{branchCode}-{number.ToString($"D{Math.Clamp(digits, MinSkuDigits, MaxSkuDigits)}", CultureInfo.InvariantCulture)}";

    /// <summary>A mart number's own EAN-13: <paramref name="prefix"/>, the
    /// number padded to 10 digits, and the check digit.</summary>
    public static string EanOf(string prefix, long number)
    {
        var body = prefix + number.ToString("D10", CultureInfo.InvariantCulture);
        return string.Concat(body, CheckDigit(body));
    }

    /// <summary>The GS1 mod-10 check digit for <paramref name="body"/> (digits
    /// only).</summary>
    public static char CheckDigit(string body)
    {
        var sum = 0;
        for (var i = 0; i < body.Length; i++)
        {
            var digit = body[body.Length - 1 - i] - '0';
            sum += i % 2 == 0 ? digit * 3 : digit;
        }

        return (char)('0' + (10 - sum % 10) % 10);
    }

    /// <summary>Whether own barcodes are EAN-13s.</summary>
    [JsonIgnore]
    public bool MakesEan => OwnBarcode == Ean13;

    /// <summary>Whether a barcode must be unique among items.</summary>
    [JsonIgnore]
    public bool RefusesDuplicates => Duplicates == Refuse;
}
