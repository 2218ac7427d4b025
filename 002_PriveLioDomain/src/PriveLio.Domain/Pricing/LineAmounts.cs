using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;

namespace PriveLio.Domain.Pricing;

/// <summary>
/// The discount asked for on a line: a percentage or an amount.
/// </summary>
public sealed record LineDiscount(decimal? Percent, decimal? Amount)
{
    public static readonly LineDiscount None = new(null, null);
}

/// <summary>
/// What a line comes to. The tax-inclusive figures are set only where prices include tax.
/// </summary>
public sealed record LineAmounts(
    decimal Gross,
    decimal Discount,
    decimal Net,
    decimal TaxRate,
    decimal Tax,
    decimal Total,
    decimal? GrossIncludingTax = null,
    decimal? DiscountIncludingTax = null);
