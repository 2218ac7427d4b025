/*
 * Validates a tax percentage and returns it unchanged, or throws a DomainException whose details
 * name the taxRate field.
 */
using PriveLio.Domain.Common;

namespace PriveLio.Domain.Catalog;

public static class TaxRates
{
    /// <summary>A tax rate in percent: 0 to 100, at most 2 decimals.</summary>
    public static decimal Check(decimal percent)
    {
        // A third decimal makes rounding change the value, so it is rejected: 17.125 rounds to
        // 17.12, differs from the input and fails, while 17.5 and 0 pass.
        if (percent is < 0 or > 100 || decimal.Round(percent, 2) != percent)
            throw new DomainException("tax.bad_rate", "A tax rate must be between 0% and 100%, with at most 2 decimals.",
                new Dictionary<string, object?> { ["field"] = "taxRate" });
        return percent;
    }
}
