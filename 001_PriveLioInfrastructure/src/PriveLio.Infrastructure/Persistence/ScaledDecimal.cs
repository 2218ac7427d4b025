using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace PriveLio.Infrastructure.Persistence;

/// <summary>
/// Stores a decimal as an integer count of hundredths, thousandths or ten-thousandths,
/// depending on the scale the property was configured at.
/// </summary>
public static class ScaledDecimal
{
    public static ValueConverter<decimal, long> Converter(int scale) => scale switch
    {
        2 => new ValueConverter<decimal, long>(v => ToScaled2(v), v => v / 100m),
        3 => new ValueConverter<decimal, long>(v => ToScaled3(v), v => v / 1000m),
        4 => new ValueConverter<decimal, long>(v => ToScaled4(v), v => v / 10000m),
        _ => throw new ArgumentOutOfRangeException(nameof(scale)),
    };

    public static long ToScaled2(decimal v) => ToScaled(v, 100m, 2);
    public static long ToScaled3(decimal v) => ToScaled(v, 1000m, 3);
    public static long ToScaled4(decimal v) => ToScaled(v, 10000m, 4);

    private static long ToScaled(decimal v, decimal factor, int scale)
    {
        // If a caller ever hands us more precision than the column holds, that is a bug,
        // and it should be loud rather than a silent round.
        var scaled = v * factor;
        if (scaled != decimal.Truncate(scaled))
            throw new InvalidOperationException($"Refusing to store {v} with more than {scale} decimal places.");
        return decimal.ToInt64(scaled);
    }

    public static decimal FromScaled(long raw, int scale) => raw / (scale switch
    {
        2 => 100m,
        3 => 1000m,
        4 => 10000m,
        _ => throw new ArgumentOutOfRangeException(nameof(scale)),
    });

    /// <summary>Which scale a decimal property was configured at.</summary>
    public static int ScaleFor(string propertyName) =>
        propertyName is "Factor" or "FactorToBase" ? 3
        : propertyName.Contains("Qty", StringComparison.Ordinal) ? 3
        : propertyName.EndsWith("TaxRate", StringComparison.Ordinal) ? 4
        : 2;
}
