using PriveLio.Domain.Common;

namespace PriveLio.Domain.Catalog;

/// <summary>
/// Exact base-unit conversions. A conversion that would need more than three
/// decimals is refused, never silently rounded.
/// </summary>
public static class UnitConversion
{
    /// <summary>
    /// Converts <paramref name="unitQty"/> of <paramref name="unit"/> to base units.
    /// Refuses inexact results (factor beyond 3 decimals) and, for whole-only items,
    /// fractional base results.
    /// </summary>
    public static decimal ToBase(decimal unitQty, ProductUnit unit, bool allowFractionalBase)
    {
        Qty.Exact(unitQty, "quantity");
        var baseQty = unitQty * unit.FactorToBase;
        if (decimal.Round(baseQty, 3) != baseQty)
            throw new DomainException("uom.inexact",
                $"{unitQty} {unit.Code} does not convert to an exact base quantity.");
        if (!allowFractionalBase && baseQty != decimal.Truncate(baseQty))
            throw new DomainException("uom.fractional_base",
                $"{Qty.Format(unitQty)} {unit.Name} is {Qty.Format(baseQty)} base units; " +
                "this item is counted in whole units.",
                new Dictionary<string, object?> { ["unit"] = unit.Code, ["baseQty"] = baseQty });
        return baseQty;
    }

    /// <summary>Set rules: exactly one base unit with factor 1, positive factors with
    /// at most 3 decimals, unique codes.</summary>
    public static void ValidateUnits(IReadOnlyCollection<ProductUnit> units)
    {
        if (units.Count(u => u.IsBase) != 1)
            throw new DomainException("uom.base_required", "A product needs exactly one base unit.");
        if (units.Single(u => u.IsBase).FactorToBase != 1)
            throw new DomainException("uom.base_factor", "The base unit's factor must be 1.");
        foreach (var u in units)
        {
            if (u.FactorToBase <= 0 || decimal.Round(u.FactorToBase, 3) != u.FactorToBase)
                throw new DomainException("uom.bad_factor",
                    $"Unit {u.Code}: the conversion factor must be positive with at most 3 decimals.");
            if (string.IsNullOrWhiteSpace(u.Code))
                throw new DomainException("uom.code_required", "Every unit needs a code.");
        }
        var dup = units.GroupBy(u => u.Code.ToUpperInvariant()).FirstOrDefault(g => g.Count() > 1);
        if (dup != null)
            throw new DomainException("uom.duplicate", $"Unit code {dup.Key} is used twice.");
    }
}
