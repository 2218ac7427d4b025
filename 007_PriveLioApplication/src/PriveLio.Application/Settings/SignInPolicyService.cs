using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

/// The rules every password, PIN and sign-in in the store is held to.
///
/// Why this exists
/// ---------------
/// A password may need to be reset after a set number of days, repeated
/// passwords may need to be refused, and the store's security policy needs a
/// minimum length and a digit or letter. Deciding these at every prompt would
/// let a cashier's PIN be "1234" on one terminal and something else on
/// another, so the store decides once, here, and every screen and every
/// attempt reads the same answer.
public sealed class SignInPolicyService(IStoreDb db, UnitOfWork uow, Audit audit, Domain.Common.IClock clock)
{
    /// What the form is filled with: the store's current rules.
    public async Task<SignInPolicyDto> GetAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return Of(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    /// Save through the optimistic concurrency guard, as every settings screen
    /// does: a change another terminal made sets <c>sign_in_policy_version</c>,
    /// and this save is told to reload rather than overwrite it.
    ///
    /// Setting an expiry starts the clock NOW for everyone — a password
    /// changed a year ago does not suddenly expire the day an administrator
    /// turns the rule on. Changing an expiry that is already on keeps the day
    /// it was first switched on. Lowering a reuse history drops the stored
    /// entries beyond the new count.
    public async Task<SignInPolicyDto> SaveAsync(Actor actor, SaveSignInPolicyRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        actor.Require("staff.manage");
        var errors = new Dictionary<string, object>();
        if (r.PasswordMinLength is < 8 or > 32)
        {
            errors["passwordMinLength"] = $"Choose {8} to {32} characters.";
        }
        if (r.PasswordExpiryDays is { } expiry && !SignInPolicyDto.ExpiryChoices.Contains(expiry))
        {
            errors["passwordExpiryDays"] = "Choose never, or " + string.Join(", ", SignInPolicyDto.ExpiryChoices) + " days.";
        }
        if (r.PinMinLength is < 4 or > 6)
        {
            errors["pinMinLength"] = "Choose 4, 5 or 6 digits.";
        }
        if (r.LockoutTries is < 3 or > 10)
        {
            errors["lockoutTries"] = "Choose 3 to 10 tries.";
        }
        if (r.LockoutMinutes is < 1 or > 60)
        {
            errors["lockoutMinutes"] = "Choose 1 to 60 minutes.";
        }
        if (r.PasswordHistory is { } ph && (ph < 0 || ph > 10))
        {
            errors["passwordHistory"] = $"Choose off, or the last 1 to {10} passwords.";
        }
        if (r.PinHistory is { } pin && (pin < 0 || pin > 10))
        {
            errors["pinHistory"] = $"Choose off, or the last 1 to {10} PINs.";
        }
        if (errors.Count > 0)
        {
            throw new Domain.Common.DomainException("validation.failed", "Please correct the highlighted fields.", errors);
        }

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            ProductSettingsService.Expect(s.SignInPolicyVersion, r.ExpectedVersion);
            var before = Of(s) with { Version = 0 };
            s.PasswordExpiryFromUtc = r.PasswordExpiryDays is null ? null : s.PasswordExpiryDays is null ? clock.UtcNow : s.PasswordExpiryFromUtc ?? clock.UtcNow;
            s.PasswordMinLength = r.PasswordMinLength;
            s.PasswordLettersAndDigits = r.PasswordLettersAndDigits;
            s.PasswordExpiryDays = r.PasswordExpiryDays;
            s.PinMinLength = r.PinMinLength;
            s.PinRefuseObvious = r.RefuseObviousPins;
            s.LockoutTries = r.LockoutTries;
            s.LockoutMinutes = r.LockoutMinutes;
            if (r.PasswordHistory is { } passwords && passwords != s.PasswordHistoryCount)
            {
                if (passwords < s.PasswordHistoryCount)
                {
                    await Identity.CredentialHistory.PruneAsync(db, "password", passwords, ct);
                }
                s.PasswordHistoryCount = passwords;
            }
            if (r.PinHistory is { } pins && pins != s.PinHistoryCount)
            {
                if (pins < s.PinHistoryCount)
                {
                    await Identity.CredentialHistory.PruneAsync(db, "pin", pins, ct);
                }
                s.PinHistoryCount = pins;
            }
            s.SignInPolicyVersion++;
            audit.Record(actor, actor.TenantId, "settings.sign_in", "store_settings", s.TenantId, before, Of(s) with { Version = 0 });
            return true;
        }, ct);
        return await GetAsync(actor, ct);
    }

    /// The stored rules with defaults substituted for anything outside the
    /// offered choices, so the money and identity paths never read a value
    /// they were not written against.
    public static SignInPolicyDto Of(StoreSettings s) => new(
        s.PasswordMinLength is >= 8 and <= 32
            ? s.PasswordMinLength : 8,
        s.PasswordLettersAndDigits,
        s.PasswordExpiryDays is { } description && SignInPolicyDto.ExpiryChoices.Contains(description) ? description : null,
        s.PinMinLength is >= 4 and <= 6 ? s.PinMinLength : 4,
        s.PinRefuseObvious,
        s.LockoutTries is >= 3 and <= 10 ? s.LockoutTries : 5,
        s.LockoutMinutes is >= 1 and <= 60 ? s.LockoutMinutes : 5,
        s.SignInPolicyVersion,
        Math.Clamp(s.PasswordHistoryCount, 0, 10),
        Math.Clamp(s.PinHistoryCount, 0, 10));

    /// The store's rules, and the defaults where the store has never said
    /// otherwise — sign-in paths read this without an authorisation of their
    /// own.
    public static async Task<SignInPolicyDto> CurrentAsync(IStoreDb db, CancellationToken ct) =>
        await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct) is { } s ? Of(s) : SignInPolicyDto.Default;

    /// When this person's current password ceases to be accepted, or null when
    /// it never expires.
    public static DateTime? ExpiresAtUtc(Staff staff, StoreSettings s) =>
        Of(s).ExpiresAt(staff.PasswordChangedAtUtc ?? staff.CreatedAtUtc, s.PasswordExpiryFromUtc);

    /// Whether the password's age has run past the store's limit.
    public static bool Expired(Staff staff, StoreSettings s, DateTime nowUtc) =>
        ExpiresAtUtc(staff, s) is { } at && at <= nowUtc;

    /// Whether this password must be replaced before the person may do anything
    /// else: it has been flagged for a change, or the store's age limit has
    /// expired it.
    public static bool MustChange(Staff staff, StoreSettings s, DateTime nowUtc) =>
        staff.MustChangePassword || Expired(staff, s, nowUtc);

    /// A new password's fault for this store. A DomainException and not a bare
    /// string so every screen that asks for a password reports the rule that
    /// was broken, rather than a generic refusal.
    public static void CheckPassword(SignInPolicyDto policy, string? password, string field)
    {
        if (policy.PasswordProblem(password) is { } problem)
        {
            throw new Domain.Common.DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object> { [field] = problem });
        }
    }

    /// The refusal a locked-out prompt returns, said in minutes rather than as
    /// a timestamp.
    public static Domain.Common.DomainException Locked(DateTime until, DateTime now) =>
        new("auth.locked",
            $"Too many attempts. Try again after {(int)(until - now).TotalMinutes + 1} minute(s).",
            new Dictionary<string, object> { ["lockedUntilUtc"] = until });
}
