/*
 * Immutable records carry a counter shift and its cash totals across the contract, and each
 * ShiftDto embeds one ShiftCashSummaryDto.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// The closing time and the cash fields are nullable, so readers must handle them having no value.
/// </summary>
public sealed record ShiftDto(
    Guid Id,
    string Number,
    Guid CounterId,
    string CounterCode,
    string StaffName,
    string Status,
    DateOnly BusinessDate,
    DateTime OpenedAtUtc,
    decimal OpeningFloat,
    DateTime? ClosedAtUtc,
    decimal? CountedCash,
    decimal? ExpectedCash,
    decimal? Variance,
    ShiftCashSummaryDto Summary,
    int SalesCount);

/// <summary>
/// The last five totals default to 0m, so callers that pass only the first six still construct a
/// summary.
/// </summary>
public sealed record ShiftCashSummaryDto(
    decimal CashSales,
    decimal CashRecoveries,
    decimal CashRefunds,
    decimal CashPurchases,
    decimal CashSupplierPayments,
    decimal OtherCash,
    decimal CashAdvances = 0m,
    decimal CashExpenses = 0m,
    decimal CashToBank = 0m,
    decimal OwnerTook = 0m,
    decimal OwnerPutIn = 0m);
