namespace PriveLio.Contracts.V1;

/// <summary>One base-unit quantity total (kg, L, m …).</summary>
public sealed record UnitQtyDto(string UnitCode, decimal Qty)
{
    /// <summary>
    /// Sums per-unit: the same component can be held in different units
    /// (per product) so a grand total across units is meaningless —
    /// keep one row per unit. Zero totals are dropped; ordered by unit
    /// code for a stable display.
    /// </summary>
    public static IReadOnlyList<UnitQtyDto> Totals<T>(
        IEnumerable<T> rows, Func<T, string> unit, Func<T, decimal> qty) =>
        rows.GroupBy(r => unit(r) ?? string.Empty, StringComparer.Ordinal)
            .Select(g => new UnitQtyDto(g.Key, g.Sum(qty)))
            .Where(u => u.Qty != 0)
            .OrderBy(u => u.UnitCode, StringComparer.Ordinal)
            .ToList();
}

/// <summary>The measurement unit codes. Comparison normalizes
/// case/whitespace so "kg" behaves like "KG".</summary>
public static class MeasureUnits
{
    /// <summary>Display form for quantities ("4 kg").</summary>
    public static string Word(string code) => code.Trim().ToUpperInvariant() switch
    {
        "KG" => "kg",
        "G" => "g",
        "L" => "L",
        "ML" => "ml",
        "M" => "m",
        var other => other,
    };

    public static readonly IReadOnlyList<string> Codes =
        ["KG", "G", "L", "ML", "M"];

    /// <summary>True for a measurement unit (KG/G/L/ML/M).</summary>
    public static bool Is(string code) => code is not null && Codes.Contains(code.Trim().ToUpperInvariant());
}

/// <summary>
/// One product family group for the warehouse-wide stock-entry statement:
/// #items + cost value, and the measured-unit quantity totals when it has
/// any (weight/volume goods).
/// </summary>
public sealed record StockGroupDto(
    string Group,
    int Items,
    IReadOnlyList<UnitQtyDto> Quantities,
    decimal Value);

/// <summary>One stock row (catalog item × variant) for the warehouse-wide
/// stock-entry statement: its warehouse total quantity, its cost value, and
/// its base unit code — a measured one (KG/G/L/ML/M) is shown as quantity +
/// value ("4 kg, ₹150.00").</summary>
public sealed record StockItemValueDto(
    Guid ProductId,
    string Sku,
    string Title,
    string Variant,
    decimal Qty,
    decimal Value,
    string BaseUnitCode = "");
