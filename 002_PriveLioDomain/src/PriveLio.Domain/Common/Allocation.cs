namespace PriveLio.Domain.Common;

public static class Allocation
{
    /// <summary>Splits <paramref name="total"/> in proportion to <paramref name="weights"/>, to the paisa;
    /// what rounding leaves over goes to the largest share, so the parts always add up to the total.</summary>
    public static decimal[] Proportional(decimal total, IReadOnlyList<decimal> weights)
    {
        var parts = new decimal[weights.Count];
        if (parts.Length == 0) return parts;
        var sum = weights.Sum();
        for (var i = 0; i < parts.Length; i++)
            parts[i] = Money.Round(sum == 0 ? total / parts.Length : total * weights[i] / sum);
        var largest = sum == 0 ? 0 : weights.Select((w, i) => (w, i)).MaxBy(x => Math.Abs(x.w)).i;
        parts[largest] += total - parts.Sum();
        return parts;
    }
}
