using PriveLio.Contracts.V1;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One show-what-we-decided line (ADR-056): a sale that fell back to the price
/// the cashier keyed, whatever that was (ADR-020, ADR-032). Who keyed it is not
/// shown here.
/// </summary>
public sealed record PriceChangeRow(PriceChangeRowDto R)
{
    /// <summary>When the sale was posted.</summary>
    public string When => Fmt.LocalTime(R.PostedAtUtc);

    /// <summary>"2,500.000 kg" — the undecorated-zero form the receipt uses.</summary>
    public string QtyText => Fmt.Qty(R.Qty) + " " + R.UnitCode;

    /// <summary>
    /// What the cashier gave in place of the master's price, as plain words,
    /// followed by the price note when there is one. The English comes from
    /// the one shared mapping (ADR-045).
    /// </summary>
    public string Source
    {
        get
        {
            var source = StockReportDocs.SourceText(R.PriceSource);
            var note = R.PriceNote;
            return source + (note is { Length: > 0 } ? " · " + note : string.Empty);
        }
    }

    /// <summary>The cashier's own words, verbatim; empty when none were typed.</summary>
    public string Reason => R.DiscountReason;
}
