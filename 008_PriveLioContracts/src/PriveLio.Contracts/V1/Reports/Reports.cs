/*
 * Immutable report records pair a date range with per-title or per-cashier rows and totals of
 * bills and net amount, with no logic of their own.
 */
namespace PriveLio.Contracts.V1;

public sealed record PurchasesByTitleDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<TitlePurchasesRowDto> Rows,
    int Bills,
    decimal Net);

public sealed record CashierSalesRowDto(
    Guid Id,
    string Name,
    int Bills,
    decimal Sales,
    decimal Discounts,
    int Returns,
    decimal ReturnsTotal,
    decimal Net,
    decimal? AverageBill);

/// <summary>
/// By is a free string with no allowed values enforced here.
/// </summary>
public sealed record SalesByCashierDto(
    DateOnly From,
    DateOnly To,
    string By,
    IReadOnlyList<CashierSalesRowDto> Rows,
    int Bills,
    decimal Net);
