using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>延滞料確定の対象 1 件。</summary>
public sealed record LateChargePickDto(Guid CustomerId, Guid SourceId, decimal Amount);

/// <summary>選んだ対象を延滞料として確定する要求。</summary>
public sealed record PostLateChargesRequest(Guid CommandId, IReadOnlyList<LateChargePickDto> Charges);

/// <summary>延滞料 1 件。</summary>
public sealed record LateChargeDto(
    Guid Id, string Number,
    Guid CustomerId, string CustomerName,
    string SourceType, Guid SourceId,
    string BillNumber, DateOnly BillDate, DateOnly DueDate, int OverdueDays, decimal OverdueAmount,
    string Kind, decimal Rate,
    decimal Amount,
    DateOnly BusinessDate, DateTime PostedAtUtc, string StaffName,
    string Status,
    DocumentVoidDto? Void = null,
    string? JournalNumber = null);

/// <summary>確定の結果。</summary>
public sealed record LateChargesPostedDto(IReadOnlyList<LateChargeDto> Charges, decimal Total);

/// <summary>延滞料一覧。</summary>
public sealed record LateChargeListDto(IReadOnlyList<LateChargeDto> Items, decimal Total);
