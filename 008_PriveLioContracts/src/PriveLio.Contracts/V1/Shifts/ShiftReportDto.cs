/*
 * Summarizes a shift: totals, per-tender collected and refunded lists, cash lines, closing notes
 * and denomination counts.
 */
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>
/// VoidsCount and VoidsTotal default to zero, so constructor calls may omit them.
/// </summary>
public sealed record ShiftReportDto(
    ShiftDto Shift,
    string CounterName,
    int ReturnsCount,
    decimal SalesTotal,
    decimal DiscountTotal,
    decimal TaxTotal,
    decimal ReturnsTotal,
    IReadOnlyList<TenderTotalDto> Collected,
    IReadOnlyList<TenderTotalDto> Refunded,
    IReadOnlyList<ShiftCashLineDto> CashLines,
    string Notes,
    string ClosedBy,
    IReadOnlyDictionary<string, int> Denominations,
    int VoidsCount = 0,
    decimal VoidsTotal = 0
);
