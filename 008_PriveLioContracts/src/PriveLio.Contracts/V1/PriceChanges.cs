/*
 * Immutable records carry sale-line pricing details, totals per price source, and a report that
 * bundles rows for a date range with overall totals.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// Positional record, so callers must pass arguments in this order, and equality compares every
/// value.
/// </summary>
public sealed record PriceChangeRowDto(
    Guid SaleId, string Number, DateOnly BusinessDate, DateTime PostedAtUtc,
    string Cashier, string? Customer,
    Guid ProductId, string Sku, string Description, string UnitCode,
    decimal Qty, decimal? ListPrice, decimal UnitPrice, string PriceSource, string? PriceNote,
    decimal Discount, string? DiscountReason, decimal Net, decimal Cost, bool BelowCost,
    decimal Given);

public sealed record PriceSourceTotalDto(string PriceSource, int Lines, decimal Discount, decimal Given);

public sealed record PriceChangesDto(
    DateOnly From, DateOnly To,
    IReadOnlyList<PriceChangeRowDto> Rows, int Total,
    decimal Discounts, decimal Given, int BelowCost,
    IReadOnlyList<PriceSourceTotalDto> BySource);
