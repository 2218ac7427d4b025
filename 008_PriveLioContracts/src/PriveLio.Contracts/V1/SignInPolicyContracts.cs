/*
 * Request records for saving password, PIN and lockout rules, and for replacing an expired
 * password with a new one.
 */
namespace PriveLio.Contracts.V1;

/// <summary>
/// Both history counts are optional and default to null when omitted.
/// </summary>
public sealed record SaveSignInPolicyRequest(
    int PasswordMinLength, bool PasswordLettersAndDigits, int? PasswordExpiryDays,
    int PinMinLength, bool RefuseObviousPins,
    int LockoutTries, int LockoutMinutes, int ExpectedVersion,
    int? PasswordHistory = null, int? PinHistory = null);

public sealed record ChangeExpiredPasswordRequest(
    string Username, string CurrentPassword, string NewPassword, string DeviceName);
