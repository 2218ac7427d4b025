/*
 * Turns sale lines into display-ready bill rows and defines a record for payment rows. Each
 * BillLineRow property formats a field of the wrapped line when it is read, so nothing is stored
 * beyond the line and the Urdu flag.
 */
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

public sealed record BillLineRow(PriveLio.Contracts.V1.SaleLineDto Line, bool ShowUrdu = false)
{
    public string Description => BidiText.Safe(Line.Description);
    /// <summary>
    /// The Urdu name is given only when ShowUrdu is set and the line has a non-blank Urdu name;
    /// otherwise it is null.
    /// </summary>
    public string? UrduName => ShowUrdu && !string.IsNullOrWhiteSpace(Line.UrduName) ? Line.UrduName : null;
    public string Qty => $"{Printing.Fmt.Qty(Line.Qty)} {Line.UnitName}";
    public string QtyFigure => Printing.Fmt.Qty(Line.Qty);
    public string UnitName => Line.UnitName;
    /// <summary>
    /// The price note follows a " · " separator only when it is non-blank.
    /// </summary>
    public string Source => PriveLio.Desktop.ViewModels.PriceSources.Text(Line.PriceSource)
                            + (string.IsNullOrWhiteSpace(Line.PriceNote) ? string.Empty : " · " + Line.PriceNote);
    public decimal UnitPrice => Line.UnitPrice;
    public decimal Discount => Line.Discount;
    public string? DiscountReason => Line.DiscountReason;
    /// <summary>
    /// A zero tax shows a dash. Otherwise the rate text drops its first character ([1..]).
    /// </summary>
    public string Tax => Line.Tax == 0m ? "—" : $"{Printing.Fmt.Money(Line.Tax)} ({Printing.Fmt.Rate(Line.TaxRate)[1..]})";
    public string TaxAmount => Line.Tax == 0m ? "—" : Printing.Fmt.Money(Line.Tax);
    public string? TaxRate => Line.Tax == 0m ? null : Printing.Fmt.Rate(Line.TaxRate)[1..];
    public decimal Total => Line.Total;
    /// <summary>
    /// Stays empty unless some base quantity has been returned.
    /// </summary>
    public string Returned => Line.ReturnedBaseQty > 0
        ? $"{Printing.Fmt.Qty(Line.ReturnedBaseQty)} returned" : string.Empty;
}

public sealed record PaidRow(string Label, decimal Amount, string Reference,
    string? Account = null, string? Online = null);
