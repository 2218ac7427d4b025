/*
 * Reads EAN-13 labels printed by weighing scales. A ScaleLabelProfile describes a layout: a
 * prefix, an item code, an optional value check digit, and a weight or price with a given number
 * of decimals. Validate and ValidateSet check one layout or a set of them. Find picks the layout a
 * scanned code belongs to. Parse checks the EAN check digit and slices out the item code and the
 * value, stored as kilograms or as a price. ScaleLabel.QuantityIn then turns a weight into the
 * item's unit.
 */
using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;

namespace PriveLio.Domain.Scales;

/// <summary>A layout of the EAN-13 labels a shop's weighing scale prints: prefix, item code, then a weight or a price.</summary>
public sealed record ScaleLabelProfile(string Name, string Prefix, int ItemCodeLength, int ValueLength, ScaleLabelKind Kind,
    int ValueDecimals, ScaleWeightUnit WeightUnit, bool ValueCheckDigit);

/// <summary>What one printed scale label says.</summary>
public sealed record ScaleLabel(string ProfileName, ScaleLabelKind Kind, string ItemCode, decimal? WeightKg, decimal? Price)
{
    /// <summary>The label's weight in the item's unit (kilograms or grams).</summary>
    public decimal QuantityIn(string unitCode)
    {
        // A price label carries no weight, so asking it for a quantity always throws.
        if (WeightKg is not { } kg)
            throw new DomainException("scale_label.no_weight", "This label prints only a price, so its weight is not known.");
        // The unit is trimmed and upper-cased first, so " kg " matches KG. A 1.25 kg label gives
        // 1.25 for KG and 1250 for G. Any other unit throws.
        return unitCode.Trim().ToUpperInvariant() switch
        {
            "KG" => kg,
            "G" => kg * 1000m,
            _ => throw new DomainException("scale_label.unit",
                $"This label gives a weight, but the item is sold by {unitCode}. Sell it by KG or G to read its labels."),
        };
    }
}

/// <summary>
/// Static checks and parsing for label layouts. Every validation failure uses the
/// scale_label.invalid code, with the offending field named in the data.
/// </summary>
public static class ScaleLabels
{
    public static void Validate(ScaleLabelProfile p)
    {
        // Checks run in order and stop at the first failure, so only one field is reported at a
        // time.
        if (string.IsNullOrWhiteSpace(p.Name)) throw Invalid("name", "Give the layout a name.");
        if (p.Prefix.Length is < 1 or > 3 || !p.Prefix.All(char.IsAsciiDigit))
            throw Invalid("prefix", "The prefix is 1 to 3 digits.");
        // Free is rejected: a layout must say whether its value is a weight or a price.
        if (p.Kind == ScaleLabelKind.Free) throw Invalid("kind", "Choose whether the label carries a weight or a price.");
        if (p.ItemCodeLength < 1) throw Invalid("itemCodeLength", "The item code needs at least one digit.");
        if (p.ValueLength < 1) throw Invalid("valueLength", "The weight or price needs at least one digit.");
        // Decimals can range from 0 up to ValueLength. With a value of 5 digits, 5 decimals is
        // allowed and 6 is not.
        if (p.ValueDecimals < 0 || p.ValueDecimals > p.ValueLength) throw Invalid("valueDecimals", "The decimals cannot be more than the value's digits.");
        // The final +1 is the label's own EAN check digit. For example, a prefix of 2 digits, an
        // item code of 5, a value check digit of 1 and a value of 4 gives 2+5+1+4+1 = 13. A length
        // error here is reported under valueLength.
        if (p.Prefix.Length + p.ItemCodeLength + (p.ValueCheckDigit ? 1 : 0) + p.ValueLength + 1 != 13)
            throw Invalid("valueLength", "Prefix, item code, value and check digits must make the 13 digits of the label.");
    }

    /// <summary>Each layout is sound, and no two read the same barcodes.</summary>
    public static void ValidateSet(IReadOnlyList<ScaleLabelProfile> profiles)
    {
        // Every layout is validated before any pair is compared.
        foreach (var p in profiles) Validate(p);
        // Each ordered pair is compared, so "2" with "21" clashes in one direction. Two distinct
        // instances with the same prefix clash both ways, since a prefix starts with itself.
        // ReferenceEquals only skips comparing an instance with itself.
        foreach (var a in profiles)
            foreach (var b in profiles)
                if (!ReferenceEquals(a, b) && b.Prefix.StartsWith(a.Prefix, StringComparison.Ordinal))
                    throw new DomainException("scale_label.prefix_clash",
                        $"\"{a.Name}\" (prefix {a.Prefix}) and \"{b.Name}\" (prefix {b.Prefix}) would read the same labels. Give them prefixes that do not overlap.",
                        new Dictionary<string, object?> { ["layouts"] = new[] { a.Name, b.Name } });
    }

    /// <summary>The layout a scanned code belongs to; null when it is not a scale label.</summary>
    public static ScaleLabelProfile? Find(IEnumerable<ScaleLabelProfile> profiles, string code)
    {
        // Only 13-digit codes are considered. Anything else returns null without looking at the
        // layouts. The check digit is not tested here; Parse does that.
        code = code.Trim();
        if (code.Length != 13 || !code.All(char.IsAsciiDigit)) return null;
        // The longest matching prefix wins. With layouts "2" and "21", the code 21xxxxxxxxxxx
        // picks "21". If no prefix matches, the result is null.
        return profiles.Where(p => code.StartsWith(p.Prefix, StringComparison.Ordinal))
            .OrderByDescending(p => p.Prefix.Length).FirstOrDefault();
    }

    public static ScaleLabel Parse(ScaleLabelProfile p, string code)
    {
        code = code.Trim();
        // A code failing the EAN-13 check throws before anything is sliced out.
        if (!Barcodes.IsValidEan13(code))
            throw new DomainException("scale_label.bad_check_digit", $"{code} is not a whole label: its check digit is wrong. Scan it again.");
        var item = code.Substring(p.Prefix.Length, p.ItemCodeLength);
        // The value starts after the prefix, the item code and, if present, the one value check
        // digit. With prefix "21", an item code of 5 and a check digit, it starts at index 8.
        var start = p.Prefix.Length + p.ItemCodeLength + (p.ValueCheckDigit ? 1 : 0);
        // The digits are divided by 10 raised to ValueDecimals. Value digits 0750 with 3 decimals
        // give 0.750.
        var value = decimal.Parse(code.Substring(start, p.ValueLength)) / (decimal)Math.Pow(10, p.ValueDecimals);
        return p.Kind == ScaleLabelKind.Weight
            ? new ScaleLabel(p.Name, p.Kind, item, p.WeightUnit == ScaleWeightUnit.Grams ? value / 1000m : value, null)
            : new ScaleLabel(p.Name, p.Kind, item, null, value);
    }

    /// <summary>
    /// Builds the shared invalid-layout error, naming the field in its data so a caller can point
    /// at it.
    /// </summary>
    private static DomainException Invalid(string field, string message) =>
        new("scale_label.invalid", message, new Dictionary<string, object?> { ["field"] = field });
}
