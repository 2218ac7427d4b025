/*
 * Immutable records describing late-charge data: a request to save the charge settings, and a
 * preview that groups per-bill charge lines under customers, with overall counts and totals.
 */
using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1
{
    public sealed record SaveLateChargeSettingsRequest(
        bool On,
        int AfterDays,
        string Kind,
        decimal Value,
        int EveryDays,
        decimal? CapPerBill,
        int ExpectedVersion);

    /// <summary>
    /// LastChargedOn is nullable, so a line can carry no earlier charge date.
    /// </summary>
    public sealed record LateChargeLineDto(
        string SourceType,
        Guid SourceId,
        string BillNumber,
        DateOnly BillDate,
        DateOnly DueDate,
        int OverdueDays,
        decimal Due,
        decimal ChargedBefore,
        DateOnly? LastChargedOn,
        decimal Amount,
        string Words);

    public sealed record LateChargeCustomerDto(
        Guid CustomerId,
        string Name,
        string Code,
        decimal Owes,
        int CreditDays,
        string CreditDaysFrom,
        IReadOnlyList<LateChargeLineDto> Bills,
        decimal Total);

    /// <summary>
    /// Bills here is an int count, unlike the Bills list of lines on each customer record.
    /// </summary>
    public sealed record LateChargePreviewDto(
        DateOnly AsOf,
        LateChargeSettingsDto Rules,
        IReadOnlyList<LateChargeCustomerDto> Customers,
        int Bills,
        decimal Total);
}
