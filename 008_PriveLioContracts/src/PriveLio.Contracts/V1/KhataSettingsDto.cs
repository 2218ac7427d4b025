/*
 * Holds the over-limit, overdue and payment-allocation policies as lowercase string codes with a
 * version number, and lists the allowed codes for each policy. Default is version 0, with
 * over-limit set to block, overdue checks off and oldest-first allocation.
 */
namespace PriveLio.Contracts.V1;

using System.Text.Json.Serialization;

public sealed record KhataSettingsDto(string OverLimit, string Overdue, int? OverdueDays, string PaymentAllocation, int Version)
{
    
    public const string Block = "block";
    public const string Warn = "warn";
    public const string Approval = "approval";
    public const string Off = "off";
    public const string OldestFirst = "oldest_first";
    public const string ChooseBills = "choose_bills";
    public const int OverdueDaysMax = 365;

    
    /// <summary>
    /// Derived from PaymentAllocation, so it is left out of JSON.
    /// </summary>
    [JsonIgnore]
    public bool MayChooseBills => PaymentAllocation == ChooseBills;

    public static KhataSettingsDto Default { get; } = new(Block, Off, null, OldestFirst, 0);

    public static IReadOnlyList<string> OverLimitChoices { get; } = [Block, Warn, Approval];
    public static IReadOnlyList<string> OverdueChoices { get; } = [Off, Block, Warn, Approval];
    public static IReadOnlyList<string> AllocationChoices { get; } = [OldestFirst, ChooseBills];
}
