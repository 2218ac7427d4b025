/*
 * Row and total shapes for lists of sales and returns. With nullable annotations off, reference
 * members such as the names raise no null warnings.
 */
#nullable disable

using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Profit is nullable, so a summary can carry no profit figure.
/// </summary>
public sealed record SalesSummaryDto(int Bills, decimal NetTotal, decimal OnAccount, decimal Returned, decimal? Profit);

/// <summary>
/// One page of bills with its page number, page size and overall count, plus the summary and the
/// cashiers offered as options.
/// </summary>
public sealed record SaleListDto(IReadOnlyList<SaleSummaryDto> Items, int Page, int PageSize, int Total, SalesSummaryDto Summary, IReadOnlyList<StaffOptionDto> Cashiers);

public sealed record ReturnSummaryDto(Guid Id, string Number, Guid? SaleId, string SaleNumber, DateOnly BusinessDate, DateTime PostedAtUtc, string CustomerName, TenderDto RefundTender, decimal Total, int LineCount, string StaffName, string Reason, string Restocked);

public sealed record ReturnsSummaryDto(int Returns, decimal Total, decimal Net, decimal Tax, decimal Cash, decimal ToAccount);

/// <summary>One bill as a row of the sales register.</summary>
public sealed record SaleSummaryDto(Guid Id, string Number, DateOnly BusinessDate, DateTime PostedAtUtc, string CustomerName,
    decimal Total, decimal ReturnedTotal, int LineCount, string StaffName, string FiscalStatus, Guid? FbrDocumentId,
    decimal OnAccountAmount, string CounterCode, Guid? CustomerId, string Status, string BuyerName, string BuyerPhone,
    PriceTierDto PriceTier);
