namespace PriveLio.Contracts.V1;

/// <summary>One saved draft.</summary>
public sealed record DraftSummaryDto(
    Guid Id,
    string Kind,
    string Title,
    Guid? SupplierId,
    int LineCount,
    decimal? Amount,
    int Version,
    string CreatedBy,
    DateTime CreatedAtUtc,
    string UpdatedBy,
    DateTime UpdatedAtUtc,
    bool IsMine,
    int ProblemCount);

/// <summary>One line of a draft sheet.</summary>
public sealed record DraftLineDto(
    int LineNo,
    Guid ProductId,
    Guid UnitId,
    string Sku,
    string Description,
    string UnitCode,
    string UnitName,
    decimal Factor,
    string BaseUnitCode);

/// <summary>A problem found on a draft sheet.</summary>
public sealed record DraftProblemDto(
    string Code,
    string Message,
    int? LineNo = null,
    Guid? ProductId = null);

/// <summary>A purchase bill as it was left.</summary>
public sealed record PurchaseDraftContent(
    Guid SupplierId,
    string? SupplierInvoiceNo,
    IReadOnlyList<PurchaseLineInput> Lines,
    decimal PaidAmount,
    TenderDto? PaidWith,
    string? Notes,
    Guid? PurchaseOrderId = null,
    IReadOnlyList<PurchaseChargeInput>? Charges = null);

public sealed record StockAdjustmentDraftContent(AdjustmentKindDto Kind, IReadOnlyList<StockAdjustmentLineInput> Lines, string? Reason);

public sealed record ExpenseDraftContent(string Category, decimal? Amount, TenderDto Tender, string? Payee, string? Reference, string? Notes);

/// <summary>Save a draft (<c>PUT /api/v1/drafts/{id}</c>); the content of its kind, the others null.</summary>
public sealed record SaveDraftRequest(
    string Kind,
    int ExpectedVersion,
    PurchaseDraftContent? Purchase = null,
    StockAdjustmentDraftContent? Adjustment = null,
    ExpenseDraftContent? Expense = null);
