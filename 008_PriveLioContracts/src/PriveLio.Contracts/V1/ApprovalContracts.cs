/*
 * Defines the records for asking an approver to authorize an action and for describing the
 * resulting approval. A request names the action, the permissions sought, the approver and a pin,
 * plus optional payloads for the operation being approved.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// The first four payloads always appear in serialized JSON, as null when unset. The later ones
/// carry JsonIgnore WhenWritingNull, so they are left out of the output entirely when null.
/// </summary>
public sealed record CreateApprovalRequest(
    string Action,
    IReadOnlyList<string> Permissions,
    Guid ApproverId,
    string Pin,
    QuoteRequest? Sale = null,
    PostReturnRequest? Return = null,
    PostReturnWithoutBillRequest? ReturnWithoutBill = null,
    CreatePrintJobRequest? Reprint = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? HeldBillId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SaleCreditApprovalInput? SaleCredit = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PostCashTransferRequest? CashTransfer = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    SaleExpiredApprovalInput? SaleExpired = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    PostSupplierReturnRequest? SupplierReturn = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    DispatchBranchTransferRequest? BranchTransfer = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    QuickAddItemRequest? QuickAdd = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    QuickAddBarcodeRequest? QuickAddBarcode = null);

public sealed record SaleExpiredApprovalInput(
    Guid CommandId,
    IReadOnlyList<Guid> ProductIds);

public sealed record SaleCreditApprovalInput(
    Guid CommandId,
    Guid CustomerId,
    decimal OnAccount);

/// <summary>
/// The expiry is a plain DateTime, so whether it is really UTC depends on the code that builds the
/// record.
/// </summary>
public sealed record ApprovalDto(
    Guid Id,
    string Action,
    IReadOnlyList<string> Permissions,
    Guid ApprovedById,
    string ApprovedByName,
    DateTime ExpiresAtUtc,
    string Summary);
