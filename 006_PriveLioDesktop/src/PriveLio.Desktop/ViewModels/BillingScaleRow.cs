using System.Globalization;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One sales record received from a scale, shaped for the grid: when, the PLU, the item, the amount (a refund marked as such), any
/// difference from PriveLio's price, the problem that kept it from posting and the raw line.
/// </summary>
public sealed record BillingScaleRecordRow(BillingScaleRecordDto Dto)
{
    public string When => BillingScaleRow.When(Dto.SoldAtUtc);
    public string Plu => $"PLU {Dto.Plu}";
    public string Item => Dto.ProductName ?? "(no item)";
    public string Amount => (Dto.Kind == "return" ? "refund " : string.Empty) + "Rs " + Math.Abs(Dto.Amount).ToString("#,##0.00", CultureInfo.InvariantCulture);
    public string? Difference => Dto.PriceDifference is { } d and not 0
        ? $"PriveLio Rs {Dto.PriveLioAmount?.ToString("#,##0.00", CultureInfo.InvariantCulture)} · {(d > 0 ? "+" : "-")}{Math.Abs(d).ToString("#,##0.00", CultureInfo.InvariantCulture)}"
        : null;
    public string? Problem => Dto.Problem;
    public string Raw => Dto.Raw;
}
