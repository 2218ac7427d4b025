/*
 * Immutable records for report payloads: each report carries its From and To dates, a read-only
 * list of rows (one per day or per supplier), and summary totals kept beside the rows.
 */
namespace PriveLio.Contracts.V1;

public sealed record DaySalesRowDto(
    DateOnly Date,
    int Bills,
    int Returns,
    decimal NetSales,
    decimal ReturnsTotal,
    decimal NetAfterReturns,
    decimal Tax,
    decimal GrossProfit);

public sealed record SalesByDayDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<DaySalesRowDto> Rows,
    int Bills,
    decimal NetAfterReturns,
    decimal GrossProfit);

/// <summary>
/// One row per supplier, keyed by SupplierId, with Supplier as a string; all money columns are
/// decimal.
/// </summary>
public sealed record SupplierPurchasesRowDto(
    Guid SupplierId,
    string Supplier,
    int Bills,
    decimal Gross,
    decimal Discount,
    decimal Net,
    decimal PaidAtReceipt,
    decimal ReturnClaims,
    decimal OwedNow);

public sealed record PurchasesBySupplierDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<SupplierPurchasesRowDto> Rows,
    int Bills,
    decimal Net,
    decimal PaidAtReceipt);
