using PriveLio.Contracts.V1;

namespace PriveLio.Printing;

/// <summary>
/// Tax-inclusive totals from the lines the sale already carries, for
/// printing surfaces that only have a <see cref="SaleDto"/>.
/// </summary>
public static class TaxInclusive
{
    /// <summary>One line: the amount the customer was charged, and what
    /// remains of it beyond the line's net and tax.</summary>
    public static (decimal Total, decimal Discount) Line(SaleLineDto l)
    {
        // quantity times unit price, rounded to the paisa, half away from zero
        var total = decimal.Round(l.Qty * l.UnitPrice, 2, MidpointRounding.AwayFromZero);
        return (total, total - (l.Net + l.Tax));
    }

    public static (decimal Charged, decimal Ra) Totals(SaleDto sale) =>
        sale.Lines.Select(Line).Aggregate((Charged: decimal.Zero, Ra: decimal.Zero),
            (sum, l) => (sum.Charged + l.Total, sum.Ra + l.Discount));
}
