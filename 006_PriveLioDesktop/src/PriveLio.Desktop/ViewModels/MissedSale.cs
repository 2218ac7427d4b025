using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One asked-for item the till could not sell (<see cref="MissedSalesViewModel"/>) — by the name the
/// customer gave. <see cref="ProductId"/> is set only for an item the shop do keep.
/// </summary>
public sealed record MissedSaleRow(MissedSaleRowDto R)
{
    public Guid? ProductId => R.ProductId;
    public string DisplayText => R.Text.Safe();           // the name the customer gave

    /// <summary>SKU when the shop keep it; otherwise says so.</summary>
    public string Detail => R.Sku ?? "Not an item the shop has";

    /// <summary>How often it was asked for.</summary>
    public string QtyText => R.Qty == 0 ? "—" : R.Qty.Qty();

    /// <summary>Why it missed — the breakdown of every reason that tallied.</summary>
    public string ReasonsText => MissedReasons(R.OutOfStock, R.NotStocked, R.Price);

    /// <summary>
    /// The breakdown — every reason that tallied, joined — so a row that missed two ways says both.
    /// Pure on the counts.
    /// </summary>
    public static string MissedReasons(int outOfStock, int notStocked, int price) =>
        string.Join(" · ", new[]
        {
            outOfStock > 0 ? $"Out of stock {outOfStock}" : null,
            notStocked > 0 ? $"Not kept {notStocked}" : null,       // the shop never carried it
            price > 0 ? $"Price {price}" : null,
        }.Where(x => x != null))!;
}
