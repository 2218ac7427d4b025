using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>A posted sale receipt shown in history / returns.</summary>
public sealed record SaleDto(
    Guid Id,
    string Number,
    string CounterCode,
    DateOnly BusinessDate,
    DateTime PostedAtUtc,
    Guid? CustomerId,
    string CustomerName,
    string StaffName,
    decimal GrossTotal,
    decimal DiscountTotal,
    decimal TaxTotal,
    decimal Total,
    decimal CashTendered,
    decimal ChangeGiven,
    decimal OnAccountAmount,
    decimal ReturnedTotal,
    string Status,
    string FiscalStatus,
    IReadOnlyList<SaleLineDto> Lines,
    IReadOnlyList<SalePaymentDto> Payments,
    string? FiscalMode = null,
    string? FiscalReference = null,
    decimal PosFee = 0m,
    FbrReceiptDto? Fbr = null,
    int ReprintCount = 0,
    IReadOnlyList<ReturnSummaryDto>? Returns = null,
    decimal Rounding = 0m,
    SaleVoidDto? Void = null,
    ApprovalNoteDto? Approval = null,
    decimal? CustomerBalance = null,
    string? BuyerName = null,
    string? BuyerPhone = null,
    PriceTierDto? PriceTier = null,
    decimal? KhataDue = null,
    IReadOnlyList<SettlementDto>? Settlements = null,
    SaleKhataNoteDto? Khata = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    bool PricesIncludeTax = false);
