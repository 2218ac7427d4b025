/*
 * Immutable, JSON-serializable records describing a posted return: a header with totals, refund
 * tender and optional receipt, customer, approval and refund-account details, plus its lines.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// One returned item; the property: target puts JsonIgnore on the generated UrduName property, so
/// System.Text.Json omits it when null, while the other nullable members have no such attribute.
/// </summary>
public sealed record ReturnLineDto(
    Guid? SaleLineId,
    string Description,
    string UnitCode,
    decimal Qty,
    decimal BaseQty,
    decimal Net,
    decimal Tax,
    decimal Cost,
    StockStateDto RestockState,
    string? PriceReason = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? UrduName = null);

/// <summary>
/// Every parameter after Lines has a default, so callers can leave them out.
/// </summary>
public sealed record ReturnDto(
    Guid Id,
    string Number,
    Guid? SaleId,
    string? SaleNumber,
    DateOnly BusinessDate,
    DateTime PostedAtUtc,
    decimal NetTotal,
    decimal TaxTotal,
    decimal Total,
    TenderDto RefundTender,
    string? Reason,
    IReadOnlyList<ReturnLineDto> Lines,
    FbrReceiptDto? Fbr = null,
    Guid? CustomerId = null,
    string? CustomerName = null,
    string? StaffName = null,
    string? CounterCode = null,
    string? LocationName = null,
    /// <summary>Times the refund receipt has been reprinted.</summary>
    int ReprintCount = 0,
    /// <summary>Cash rounding applied (+/−) to the refund total.</summary>
    decimal Rounding = 0m,
    /// <summary>Approval / supervisor note.</summary>
    ApprovalNoteDto? Approval = null,
    Guid? RefundMoneyAccountId = null,
    string? RefundMoneyAccount = null,
    string? RefundReference = null,
    string? RefundGateway = null);
