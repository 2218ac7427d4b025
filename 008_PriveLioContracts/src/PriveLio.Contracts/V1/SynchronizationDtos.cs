using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1
{
    /// <summary>Result of resending records that ended in the dead letter.</summary>
    /// <param name="Retried">How many records were taken out of the dead letter and queued again.</param>
    /// <param name="Status">The status after the resend, so the screen can refresh its counters.</param>
    public sealed record RetryDeadLettersDto(int Retried, CloudStatusDto Status);

    public sealed record DisplaySettingsDto(string UrduNames, int Version)
    {
        public static DisplaySettingsDto Default { get; } = new(UrduNameDisplay.Till, 0);

        [JsonIgnore]
        public bool UrduOnTill => UrduNames != UrduNameDisplay.Off;

        [JsonIgnore]
        public bool UrduOnPages => UrduNames == UrduNameDisplay.Everywhere;
    }

    /// <summary>Where optional second-language names appear, stored as text.</summary>
    public static class UrduNameDisplay
    {
        public const string Till = "till";
        public const string Everywhere = "everywhere";
        public const string Off = "off";

        public static IReadOnlyList<string> All { get; } = [Till, Everywhere, Off];
    }

    public sealed record SaveDisplaySettingsRequest(string UrduNames, int ExpectedVersion);

    public static class TimeOfDay
    {
        /// <summary>Minutes past midnight for an "HH:mm" value, or null when the text
        /// is not one (a blank field, a half-typed value from the editor).</summary>
        public static int? Minutes(string? time)
        {
            if (time is null || !TimeOnly.TryParseExact(time.Trim(), ["HH:mm", "H:mm"],
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out TimeOnly value))
            {
                return null;
            }

            return value.Hour * 60 + value.Minute;
        }

        /// <summary>The canonical, zero-padded "HH:mm" text for a minute count.</summary>
        public static string Text(int minutes)
            => $"{minutes / 60 % 24:00}:{minutes % 60:00}";
    }

    public sealed record SettingsHistoryDto(
        IReadOnlyList<SettingsChangeDto> Items,
        int Page,
        int PageSize,
        int Total,
        IReadOnlyList<SettingsSectionOptionDto> Sections);

    public sealed record SettingsChangeDto(
        Guid Id,
        DateTime AtUtc,
        string Section,
        string SectionLabel,
        string Action,
        string Label,
        string StaffName,
        string Reason,
        IReadOnlyList<AuditChangeDto> Changes);

    public sealed record SettingsSectionOptionDto(string Key, string Label, int Count);
}
