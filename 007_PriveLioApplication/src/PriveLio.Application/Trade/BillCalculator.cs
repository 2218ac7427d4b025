using PriveLio.Domain.Pricing;

namespace PriveLio.Application.Trade;

public sealed record BillTotals(decimal Gross, decimal Discount, decimal Tax, decimal PosFee, decimal Rounding, decimal Total);

/// <summary>A bill's totals from its lines: the POS fee added, and the total rounded for cash the way the shop
/// chose ("none", or to the nearest 1, 5 or 10 rupees).</summary>
public static class BillCalculator
{
    public static BillTotals Calculate(IEnumerable<LineAmounts> lines, decimal posFee, string cashRounding)
    {
        var all = lines.ToList();
        var exact = all.Sum(l => l.Total) + posFee;
        var step = cashRounding switch { "1" => 1m, "5" => 5m, "10" => 10m, _ => 0m };
        var total = step == 0 ? exact : Math.Round(exact / step, MidpointRounding.AwayFromZero) * step;
        return new BillTotals(all.Sum(l => l.Gross), all.Sum(l => l.Discount), all.Sum(l => l.Tax), posFee, total - exact, total);
    }
}
