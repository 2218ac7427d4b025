/*
 * Immutable records for supplier return and credit requests and return candidates, serialized with
 * System.Text.Json; trailing optional members default to null and are left out of written JSON
 * when null.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

public sealed record SupplierReturnLineInput(
    Guid ProductId, Guid UnitId, decimal Qty, StockStateDto? State, decimal? UnitPrice,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    IReadOnlyList<LotInput>? FromLots = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? FromReceiptId = null);

/// <summary>
/// A request with AcceptLimitWarning and ApprovalId both null serializes without either property.
/// </summary>
public sealed record PostSupplierReturnRequest(
    Guid CommandId, Guid SupplierId, IReadOnlyList<SupplierReturnLineInput> Lines,
    string Reason, string Reference, string WindowOverrideReason,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? AcceptLimitWarning = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? ApprovalId = null);
public sealed record PostSupplierCreditRequest(
    Guid CommandId, decimal Amount, string SupplierReference, bool WriteOffRest, string Notes);

/// <summary>
/// Receipts has no JsonIgnore, unlike the optional request members, so a null value is written as
/// an explicit null.
/// </summary>
public sealed record ReturnCandidateDto(
    Guid ProductId, Guid UnitId, decimal? UnitPrice, DateOnly? LastReceivedOn,
    int? WindowDays, bool InsideWindow, decimal Sellable, decimal Damaged,
    IReadOnlyList<ReturnReceiptDto>? Receipts = null);
