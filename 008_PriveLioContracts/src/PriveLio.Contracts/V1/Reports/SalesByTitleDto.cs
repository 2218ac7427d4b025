namespace PriveLio.Contracts.V1;

/// <summary>
/// Title-wise sales for a date range, with net sales and gross profit totals.
/// </summary>
public sealed record SalesByTitleDto(
    DateOnly From,
    DateOnly To,
    IReadOnlyList<TitleSalesRowDto> Rows,
    decimal NetSales,
    decimal GrossProfit);
