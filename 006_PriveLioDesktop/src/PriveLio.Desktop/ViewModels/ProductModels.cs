using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>A posted bill on one product's page, whichever way the stock
/// moved — a sale, or a purchase (with the supplier's bill the line came off).</summary>
public sealed record ProductHistoryRow(ProductHistoryRowDto R, bool IsSale)
{
    public string When => Fmt.LocalTime(R.PostedAtUtc);
    public string Party => R.Party.Safe();
    public string QtyText => Fmt.Qty(R.Qty) + " " + R.UnitCode
                             + (R.FreeQty > 0 ? " + " + Fmt.Qty(R.FreeQty) + " free" : string.Empty);
    /// <summary>How a sold line priced — or the supplier's bill a bought one came off.</summary>
    public string Source => IsSale
        ? PriceSources.Text(R.PriceSource ?? string.Empty)
            + (R.Reference is { Length: > 0 } ? " · " + R.Reference : string.Empty)
        : R.Reference is { Length: > 0 } ? "Their bill " + R.Reference : string.Empty;
    public string ReturnedText => R.ReturnedBaseQty > 0 ? Fmt.Qty(R.ReturnedBaseQty) + " returned" : null;
}

/// <summary>One packaging of a product: its factor, its handles, and what it is for.</summary>
public sealed record ProductUnitRow(UnitDto U)
{
    public string FactorText => U.IsBase ? "Base unit" : Fmt.Qty(U.Factor) + " to a " + U.Code;
    public string Barcodes => U.Barcodes.Count == 0 ? "—" : string.Join(", ", U.Barcodes);
    public string Sold => U.IsSellable
        ? (U.IsPurchasable ? "Sold and bought" : "Sold only")
        : (U.IsPurchasable ? "Bought only" : "Neither");
}

/// <summary>One price a customer could pay for a unit — general or a tier.</summary>
public sealed record ProductPriceRow(string Name, string Rule, string Detail, bool InForce)
{
    public string State => InForce ? "In force" : "Not in force";
    public string Tone => InForce ? "success" : "muted";
}
