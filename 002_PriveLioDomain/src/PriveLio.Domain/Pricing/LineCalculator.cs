using PriveLio.Domain.Catalog;
using PriveLio.Domain.Common;

namespace PriveLio.Domain.Pricing;

/// <summary>
/// What a line comes to, worked from the unit price, the quantity and whatever
/// discount was asked for.
/// </summary>
public static class LineCalculator
{
    public static LineAmounts Calculate(decimal qty, decimal unitPrice, LineDiscount discount,
        decimal taxRatePercent = 0m, bool pricesIncludeTax = false)
    {
        Qty.Positive(qty, "quantity");
        Money.NonNegative(unitPrice, "unit price");
        TaxRates.Check(taxRatePercent);

        var gross = Money.Round(qty * unitPrice);

        // A percentage, or an amount.
        var discountAmount = 0m;
        if (discount.Percent is { } percent)
        {
            if (percent is < 0 or > 100)
            {
                throw new DomainException("discount.bad_percent", "Discount must be between 0% and 100%.", null);
            }

            discountAmount = Money.Round(gross * percent / 100m);
        }
        else if (discount.Amount is { } amount)
        {
            Money.NonNegative(amount, "discount");
            discountAmount = amount;
        }

        if (discountAmount > gross)
        {
            throw new DomainException("discount.exceeds_line", "The discount is larger than the line amount.", null);
        }

        if (pricesIncludeTax)
        {
            // The displayed amount already holds the tax: pull the tax back out of what
            // remains after the discount, so the total is what the customer was charged.
            var totalWanted = gross - discountAmount;
            var tax = Money.Round(totalWanted * taxRatePercent / (100m + taxRatePercent));
            var net = totalWanted - tax;

            // The discount is given without its tax as well; the figures as entered are
            // kept in the tax-inclusive columns.
            var discountNet = Money.Round(discountAmount * 100m / (100m + taxRatePercent));
            return new LineAmounts(net + discountNet, discountNet, net,
                taxRatePercent, tax, totalWanted, gross, discountAmount);
        }

        // Tax is worked and rounded on each line.
        var afterDiscount = gross - discountAmount;
        var taxed = Money.Round(afterDiscount * taxRatePercent / 100m);
        return new LineAmounts(gross, discountAmount, afterDiscount, taxRatePercent, taxed,
            afterDiscount + taxed);
    }
}
