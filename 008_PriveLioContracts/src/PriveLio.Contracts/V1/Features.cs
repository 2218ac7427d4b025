/*
 * Immutable data contracts for a daily sales summary and for creating, reading and updating print
 * jobs; they hold values only and leave all computing and validation to their callers.
 */
namespace PriveLio.Contracts.V1;

// -- Daily Sales Report -----------------------------------------------------

/// <summary>One day's net-sales summary.</summary>
public sealed record DailySalesDto(
    DateOnly Date,
    int SalesCount,
    int ReturnsCount,
    decimal GrossSales,
    decimal Discounts,
    decimal NetSales,
    decimal Returns,
    decimal NetAfterReturns,
    decimal Tax,
    decimal CostOfGoodsSold,
    decimal GrossProfit,
    IReadOnlyList<TenderTotalDto> ByTender,
    string CostingBasis,
    decimal PosFees = 0m);

// -- Print jobs -------------------------------------------------------------

public sealed record CreatePrintJobRequest(
    string DocumentType,
    Guid DocumentId,
    PrintFormatDto Format,
    string PrinterName,
    string DeviceName,
    Guid? ApprovalId = null);

/// <summary>
/// Error is nullable, so a job can be returned without any error text.
/// </summary>
public sealed record PrintJobDto(
    Guid Id,
    string DocumentType,
    Guid DocumentId,
    int CopyNumber,
    PrintFormatDto Format,
    string Status,
    string? Error);

/// <summary>
/// Error defaults to null, so a caller can send only Status.
/// </summary>
public sealed record UpdatePrintJobRequest(string Status, string? Error = null);
