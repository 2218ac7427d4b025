using System.Collections.Immutable;

namespace PriveLio.Contracts.V1;

/// <summary>One product's row of the Stock-In/Out report: an opening balance, in/out movements
/// within the range, sold (within sold movements), and a closing balance (point-in-time at the
/// range's last day).</summary>
/// <param name="ProductId">Owning product's Global ID.</param>
/// <param name="Sku">Owning product's code.</param>
/// <param name="Title">Owning product's title.</param>
/// <param name="Variant">Variant label, or empty for the owning product.</param>
/// <param name="BaseUnitCode">Human-readable label for the base-unit quantities (e.g. the product's stock unit code).</param>
/// <param name="Opening">Base-unit quantity on hand as of the day before the range's first day; negative when stock was sold before opening-balance entry (rolled up into this column rather than In/Out).</param>
/// <param name="In">Total base units received within the range (Paid + Free).</param>
/// <param name="Out">Total base units gone out within the range (Sold + Adjusted).</param>
/// <param name="Sold">Portion of <c>Out</c> that was sold.</param>
/// <param name="Closing">Base-unit quantity on hand as of the range's last day.</param>
public sealed record StockInOutRowDto(
    Guid ProductId,
    string Sku,
    string Title,
    string Variant,
    string BaseUnitCode,
    decimal Opening,
    decimal In,
    decimal Out,
    decimal Sold,
    decimal Closing);

/// <summary>The Stock-In/Out report: opening + in - out = closing per product (base-unit scale),
/// over an inclusive calendar range. <c>In</c>/<c>Out</c> roll up every pack size for the export's
/// by-unit section (matching the old app's pack-size-divided quantities); <c>Rows</c> is the
/// per-product detail.</summary>
/// <param name="From">Inclusive first calendar day.</param>
/// <param name="To">Inclusive last calendar day.</param>
/// <param name="Rows">Per-product rows.</param>
/// <param name="In">Total "in" across all products, per pack size (Paid + Free).</param>
/// <param name="Out">Total "out" across all products, per pack size (Sold + Adjusted).</param>
public sealed record StockInOutDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<StockInOutRowDto> Rows,
    IReadOnlyList<UnitQtyDto> In,
    IReadOnlyList<UnitQtyDto> Out);
