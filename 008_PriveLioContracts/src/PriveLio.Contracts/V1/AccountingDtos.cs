/*
 * Carries a dated balance sheet: asset, liability and equity lines plus ready-made totals and a
 * balanced flag.
 */
using System.Text.Json;

namespace PriveLio.Contracts.V1;

/// <summary>
/// The record only holds values; nothing here derives or checks the totals.
/// </summary>
public sealed record BalanceSheetDto(
    DateOnly AsOf,
    IReadOnlyList<BalanceSheetLineDto> Assets,
    IReadOnlyList<BalanceSheetLineDto> Liabilities,
    IReadOnlyList<BalanceSheetLineDto> Equity,
    decimal ProfitToDate,
    decimal TotalAssets,
    decimal TotalLiabilities,
    decimal TotalEquity,
    decimal TotalLiabilitiesAndEquity,
    bool IsBalanced);
