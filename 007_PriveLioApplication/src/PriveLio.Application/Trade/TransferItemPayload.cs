/*
 * Holds one transferred line's product details, quantities, value, optional tax fields and LotDto
 * lots as a positional record with value equality.
 */
using PriveLio.Contracts.V1;

namespace PriveLio.Application.Trade;

/// <summary>
/// The last four parameters default to null, so callers may leave them out.
/// </summary>
internal sealed record TransferItemPayload(
    Guid LineId, Guid ProductId, string Sku, string Kind, string? Title, string? Variant,
    string? UrduName, string? Barcode, string? Brand, string? Category, bool SoldLoose,
    string? BaseUnitCode, string? BaseUnitName, decimal? Retail, decimal? Wholesale,
    string UnitCode, decimal Qty, decimal BaseQty, decimal Value,
    decimal? TaxRate = null, string? PctCode = null, bool? ThirdSchedule = null,
    IReadOnlyList<LotDto>? Lots = null);
