/*
 * Helpers for ids, money and quantities: new ids, rounding, invariant-culture formatting, and
 * validators that return the value unchanged or throw a validation.failed DomainException naming
 * the field.
 */
using System.Globalization;

namespace PriveLio.Domain.Common;

public static class Ids
{
    /// <summary>
    /// Version 7 GUIDs begin with a timestamp, so ids made later sort roughly after earlier ones.
    /// </summary>
    public static Guid New() => Guid.CreateVersion7();
}

/// <summary>Money in rupees, kept to paisa (2 decimals).</summary>
public static class Money
{
    /// <summary>
    /// Half a paisa rounds away from zero: 2.345 gives 2.35 and -2.345 gives -2.35, unlike
    /// decimal's default banker's rounding.
    /// </summary>
    public static decimal Round(decimal value) => decimal.Round(value, 2, MidpointRounding.AwayFromZero);

    public static string Format(decimal value) => value.ToString("#,##0.00", CultureInfo.InvariantCulture);

    public static decimal NonNegative(decimal value, string field)
    {
        if (value < 0) throw Invalid(field, $"The {field} cannot be negative.");
        return Exact(value, field);
    }

    public static decimal Exact(decimal value, string field)
    {
        // Checks digits only and never rounds: 10.50 passes, 10.505 fails.
        if (decimal.Round(value, 2) != value) throw Invalid(field, $"The {field} has more than 2 decimals.");
        return value;
    }

    internal static DomainException Invalid(string field, string message) =>
        new("validation.failed", message, new Dictionary<string, object?> { ["field"] = field });
}

/// <summary>Quantities, kept to 3 decimals.</summary>
public static class Qty
{
    public static string Format(decimal value) => value.ToString("#,##0.###", CultureInfo.InvariantCulture);

    public static decimal Positive(decimal value, string field)
    {
        // Zero fails here as well as negatives, unlike Money.NonNegative, which accepts zero.
        if (value <= 0) throw Money.Invalid(field, $"The {field} must be more than zero.");
        return Exact(value, field);
    }

    public static decimal Exact(decimal value, string field)
    {
        if (decimal.Round(value, 3) != value) throw Money.Invalid(field, $"The {field} has more than 3 decimals.");
        return value;
    }
}
