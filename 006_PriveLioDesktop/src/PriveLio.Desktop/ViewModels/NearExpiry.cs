using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One stock batch close to or past its expiry date, with how much is estimated to be left and where.
/// </summary>
public sealed record NearExpiryRow(NearExpiryRowDto R)
{
    public Guid ProductId => R.ProductId;
    public string DisplayTitle => (R.Variant is null ? R.Title : $"{R.Title} ({R.Variant})").Safe();
    public bool IsExpired => R.DaysLeft < 0;
    public string DaysText => DaysWords(R.DaysLeft);
    public string QtyText => $"{R.EstimatedQty.Qty()} {R.BaseUnitCode}";
    public string BatchText => R.BatchNo ?? "—";
    public string Places => R.Places;

    /// <summary>Pure on the days left — negative when already expired.</summary>
    public static string DaysWords(int daysLeft) => daysLeft switch
    {
        < -1 => $"Expired {-daysLeft} days ago",
        -1 => "Expired yesterday",
        0 => "Expires today",
        1 => "Expires tomorrow",
        _ => $"{daysLeft} days left",
    };
}
