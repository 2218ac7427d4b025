using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

public sealed record SmsReminderRefusalDto(
    System.Guid CustomerId,
    string Name,
    string Reason);

public sealed record SmsRemindersQueuedDto(
    IReadOnlyList<SmsReminderDto> Queued,
    IReadOnlyList<SmsReminderRefusalDto> Refused);

public sealed record SmsReminderLogDto(
    IReadOnlyList<SmsReminderDto> Items,
    int Page,
    int PageSize,
    int Total);
