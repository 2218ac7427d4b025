using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// The house sign-in rules. One row, in effect everywhere.
/// </summary>
public sealed record SignInPolicyDto(
    int PasswordMinLength,
    bool PasswordLettersAndDigits,
    int? PasswordExpiryDays,
    int PinMinLength,
    bool RefuseObviousPins,
    int LockoutTries,
    int LockoutMinutes,
    int Version,
    int PasswordHistory = 0,
    int PinHistory = 0)
{
    public const int LongestHistory = 10;

    public const int ShortestPassword = 8;

    public const int LongestMinimum = 32;

    /// <summary>The defaults. A store that never saves one gets these.</summary>
    public static SignInPolicyDto Default { get; } = new(8, false, null, 4, true, 5, 5, 0);

    public static IReadOnlyList<int> ExpiryChoices { get; } = [30, 60, 90, 180, 365];

    public static IReadOnlyList<int> LockoutMinuteChoices { get; } = [1, 5, 10, 15, 30, 60];

    /// <summary>What to refuse about a password, or null when the password is fine.</summary>
    public string? PasswordProblem(string password)
    {
        var value = password ?? string.Empty;
        if (value.Length < PasswordMinLength) return $"Use at least {PasswordMinLength} characters.";
        if (value.Length > 128) return "Use at most 128 characters.";
        if (!PasswordLettersAndDigits) return null;
        if (value.Any(char.IsLetter) && value.Any(char.IsDigit)) return null;
        return "Use letters and digits together, e.g. bazaar2026.";
    }

    /// <summary>
    /// What to refuse about a PIN, and a code the client can name
    /// in its own voice. Digits only, within the length bounds, and not an obvious one.
    /// </summary>
    public (string Code, string Message)? PinProblem(string pin)
    {
        var value = pin ?? string.Empty;
        var digitsOnly = value.All(char.IsAsciiDigit);
        if (value.Length < PinMinLength || value.Length > 6 || !digitsOnly)
            return ("pin.invalid", PinMinLength switch
            {
                5 => "Use 5 or 6 digits.",
                6 => "Use 6 digits.",
                _ => "Use 4 to 6 digits.",
            });
        if (RefuseObviousPins && Weak(value)) return ("pin.weak", "Not a repeated digit or a run such as 1234 or 9876.");
        return null;
    }

    public static bool Weak(string pin) =>
        pin.Distinct().Count() == 1
        || "01234567890".Contains(pin, StringComparison.Ordinal)
        || "09876543210".Contains(pin, StringComparison.Ordinal);

    [JsonIgnore]
    public string PasswordRule =>
        $"At least {PasswordMinLength} characters{(PasswordLettersAndDigits ? ", with letters and digits" : string.Empty)}";

    [JsonIgnore]
    public string PinRule =>
        (PinMinLength switch
        {
            5 => "5 or 6 digits",
            6 => "6 digits",
            _ => "4 to 6 digits",
        }) + (RefuseObviousPins ? ", not an obvious one like 1234 or 0000" : string.Empty);

    public DateTime? ExpiresAt(DateTime setAtUtc, DateTime? expiryFromUtc) =>
        PasswordExpiryDays is { } days
            ? (expiryFromUtc is { } from && from > setAtUtc ? from : setAtUtc).AddDays(days)
            : null;
}
