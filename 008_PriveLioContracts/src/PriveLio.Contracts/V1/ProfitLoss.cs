namespace PriveLio.Contracts.V1;

/// <summary>One account line for the P&amp;L statement.</summary>
/// <param name="Code">Account code.</param>
/// <param name="Name">Account display name.</param>
/// <param name="Amount">Period amount for the account.</param>
public sealed record AmountLineDto(string Code, string Name, decimal Amount);

/// <summary>
/// Profit and Loss (income statement) over a From..To range: net sales
/// (sales less returns) minus cost of sales gives gross profit; expenses
/// and other income then give net profit.
/// </summary>
public sealed record ProfitLossDto(
    DateOnly From,
    DateOnly To,
    decimal Sales,
    decimal SalesReturns,
    decimal NetSales,
    decimal CostOfSales,
    decimal GrossProfit,
    decimal? GrossMarginPercent,
    IReadOnlyList<AmountLineDto> Expenses,
    decimal TotalExpenses,
    decimal NetProfit,
    IReadOnlyList<AmountLineDto>? OtherIncome = null,
    decimal TotalOtherIncome = 0m);
