using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>Who approved a return, who requested it, the permissions involved and when it was approved.</summary>
public sealed record ApprovalNoteDto(string ApprovedByName, string RequestedByName, IReadOnlyList<string> Permissions, DateTime AtUtc);

/// <summary>A manually-keyed return line, identified by product and unit alone.</summary>
public sealed record ReturnWithoutBillLineInput(Guid ProductId, Guid UnitId, decimal Qty, decimal? UnitPrice, string? PriceReason, StockStateDto RestockState);

/// <summary>Submit the selected products and quantities with no bill number.</summary>
public sealed record PostReturnWithoutBillRequest(
    Guid CommandId, Guid CounterId, Guid? CustomerId, IReadOnlyList<ReturnWithoutBillLineInput> Lines,
    TenderDto RefundTender, string Reason, Guid? ApprovalId = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? RefundMoneyAccountId = null);

public sealed record ReturnPriceDto(
    Guid ProductId, Guid UnitId, string Sku, string Description, string UnitCode, string UnitName,
    decimal? UnitPrice, decimal TaxRate,
    string? Problem);

/// <summary>One line of a sale being returned: how much of which bill line, and where it goes back into stock.</summary>
public sealed record ReturnLineInput(Guid SaleLineId, Guid? UnitId, decimal Qty, StockStateDto RestockState);

/// <summary>Return items from a posted bill and refund them (<c>POST /api/v1/returns</c>).</summary>
public sealed record PostReturnRequest(
    Guid CommandId, Guid SaleId, Guid CounterId, IReadOnlyList<ReturnLineInput> Lines,
    TenderDto RefundTender, string Reason, Guid? ApprovalId = null, Guid? RefundMoneyAccountId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? RefundReference = null);
