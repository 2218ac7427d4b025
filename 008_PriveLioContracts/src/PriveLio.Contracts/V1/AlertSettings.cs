/*
 * Alert toggles and a near-expiry window, read with a version and saved with an expected one.
 */
namespace PriveLio.Contracts.V1;

public sealed record AlertSettingsDto(
    bool LowStock,
    bool NearExpiry,
    int NearExpiryDays,
    bool OverCreditLimit,
    int Version)
{
    /// <summary>
    /// All alerts on, a 30-day window, version 0.
    /// </summary>
    public static AlertSettingsDto Default { get; } = new(true, true, 30, true, 0);
}

public sealed record SaveAlertSettingsRequest(
    bool LowStock,
    bool NearExpiry,
    int NearExpiryDays,
    bool OverCreditLimit,
    int ExpectedVersion);
