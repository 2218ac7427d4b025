using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>One customer in the bulk-SMS preview.</summary>
/// <param name="Name">Customer name.</param>
/// <param name="MobileMasked">Masked mobile — cashier-facing, never the raw number.</param>
/// <param name="Owes">Overdue balance to be reminded about.</param>
/// <param name="OverdueDays">Longest overdue-invoice age in days.</param>
/// <param name="CanSend">False when the reminder would be refused.</param>
/// <param name="Reason">Why <paramref name="CanSend"/> is false.</param>
public sealed record SmsReminderCandidateDto(
    Guid CustomerId,
    string Name,
    string? Code,
    string MobileMasked,
    decimal Owes,
    int OverdueDays,
    bool CanSend,
    string Reason,
    DateTime? LastSentAtUtc);

/// <summary>The preview behind the reminder modal.</summary>
public sealed record SmsReminderPreviewDto(
    int OverdueDays,
    IReadOnlyList<SmsReminderCandidateDto> Customers,
    bool Ready,
    string? NotReadyReason);

/// <summary>Kick off a campaign for a preview's <see cref="SmsReminderCandidateDto"/>s.</summary>
public sealed record SendSmsRemindersRequest(Guid CommandId, IReadOnlyList<Guid> CustomerIds);

/// <summary>One queued reminder.</summary>
public sealed record SmsReminderDto(
    Guid Id,
    Guid CustomerId,
    string CustomerName,
    string MobileMasked,
    decimal AmountDue,
    int OverdueDays,
    string Status,
    int Attempts,
    DateTime RequestedAtUtc,
    string RequestedBy,
    DateTime? SentAtUtc,
    string? ProviderId,
    string? ProviderReply,
    string? Failure);
