using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;

namespace PriveLio.Application.Trade;

internal static class ReturnMath
{
    /// <summary>The part of a sale line's net, tax and cost a return of <paramref name="baseQty"/> takes back; the
    /// return that empties the line takes what is left of it, so the line comes back to the paisa.</summary>
    public static (decimal Net, decimal Tax, decimal Cost) Share(SaleLine line, decimal baseQty)
    {
        if (line.ReturnedBaseQty + baseQty >= line.BaseQty)
            return (line.Net - line.ReturnedNet, line.Tax - line.ReturnedTax, line.Cost - line.ReturnedCost);
        var part = baseQty / line.BaseQty;
        return (Money.Round(line.Net * part), Money.Round(line.Tax * part), Money.Round(line.Cost * part));
    }
}
