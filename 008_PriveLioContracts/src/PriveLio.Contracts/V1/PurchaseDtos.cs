/*
 * Immutable records describing purchase documents, singly as summaries and as a paged list with
 * aggregate money totals.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Void defaults to null when callers omit it.
/// </summary>
public sealed record PurchaseSummaryDto(
    Guid Id, string Number,
    Guid SupplierId, string SupplierName,
    string? SupplierInvoiceNo,
    DateOnly BusinessDate, DateTime PostedAtUtc,
    int LineCount, decimal Total, decimal PaidAtReceipt, decimal Due,
    string Status, DocumentVoidDto? Void = null);

public sealed record PurchaseListDto(
    IReadOnlyList<PurchaseSummaryDto> Items,
    int Page, int PageSize, int Total,
    decimal BilledTotal, decimal PaidAtReceipt, decimal Due);
