/*
 * Immutable records for SMS reminder settings: their stored state and a save request that carries
 * a version, plus a check result and a test-send request.
 */
namespace PriveLio.Contracts.V1;

public sealed record SmsReminderSettingsDto(
    bool ApiKeySaved,
    string? ApiKeyHint,
    string? SenderId,
    string? TemplateId,
    string? NameVariable,
    string? AmountVariable,
    string? ShopVariable,
    string? DaysVariable,
    int MinDaysBetween,
    bool Ready,
    string? NotReadyReason,
    int Version)
{
    public const int MinDaysMax = 90;
    /// <summary>
    /// Starting state: no key or fields saved, one day between reminders, not ready with a reason
    /// given, version 0.
    /// </summary>
    public static SmsReminderSettingsDto Default { get; } = new(
        false, null, null, null, null, null, null, null, 1, false,
        "No SendPK API key is saved.", 0);
}

/// <summary>
/// ExpectedVersion mirrors the Version field of the settings record.
/// </summary>
public sealed record SaveSmsReminderSettingsRequest(
    string? ApiKey,
    bool ClearApiKey,
    string? SenderId,
    string? TemplateId,
    string? NameVariable,
    string? AmountVariable,
    string? ShopVariable,
    string? DaysVariable,
    int MinDaysBetween,
    int ExpectedVersion);

public sealed record SmsCheckResultDto(bool Ok, string? Message, DateTime AtUtc, string? ProviderId = null);

public sealed record SendTestSmsRequest(string Mobile);
