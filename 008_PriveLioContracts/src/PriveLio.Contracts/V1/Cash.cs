using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>The cash-handling policy: the shop's default opening float, the drawer/closing
/// blind-count policy, whether drawers count by denomination instead of one total, and the
/// transfer-approval threshold (null = off).</summary>
public sealed record CashSettingsDto(
    decimal? OpeningFloatDefault,
    bool BlindClose,
    bool CountByDenomination,
    int Version,
    decimal? TransferApprovalFrom = null)
{
    /// <summary>The outlier ceiling for the transfer threshold — ₹10 crore.</summary>
    public const decimal TransferApprovalMax = 100_000_000m;

    public static CashSettingsDto Default { get; } = new(null, true, true, 0); // blind close, count by denomination

    /// <summary>The bills and coins counted by denomination, highest first.</summary>
    public static IReadOnlyList<int> Denominations { get; } = [5000, 1000, 500, 100, 50, 20, 10, 5, 2, 1];

    /// <summary>Whether a transfer of this amount needs an approval code under these rules — the
    /// threshold is inclusive, and false when transfer approval is off.</summary>
    public bool NeedsApproval(decimal amount) => TransferApprovalFrom is { } threshold && amount >= threshold;
}

/// <summary>The cash-handling policy as one body — <paramref name="OpeningFloatDefault"/> null
/// when no default float should be stored.</summary>
/// <param name="ExpectedVersion">The version the client last saw, or <c>0</c> when there
/// is no settings row yet; the save is refused if the stored version has moved, so one
/// whole-policy save never overwrites another.</param>
/// <param name="TransferApproval">Optional switch for transfer approval; left out of the
/// serialized body when absent.</param>
/// <param name="TransferApprovalFrom">The amount at which a transfer needs approval — null is
/// off, 0 flags every transfer, above <see cref="CashSettingsDto.TransferApprovalMax"/> is
/// refused.</param>
public sealed record SaveCashSettingsRequest(
    decimal? OpeningFloatDefault,
    bool BlindClose,
    bool CountByDenomination,
    int ExpectedVersion,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? TransferApproval = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] decimal? TransferApprovalFrom = null);
