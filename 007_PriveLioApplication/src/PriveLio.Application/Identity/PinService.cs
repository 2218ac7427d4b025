/*
 * Manages staff PINs: it reports and changes a person's own PIN, checks a PIN at sign-in on a
 * till, and switches PIN sign-in on or off per device. Each change loads the staff or device row
 * inside _uow.WriteAsync and edits it there. For a refusal, that block returns an outcome value,
 * and the method throws only after the write returns. SignInAsync chains three steps in order:
 * RegisteredTillAsync, then VerifyAsync, then a second write that checks PC access and password
 * expiry before opening a session. A wrong password while setting a PIN counts against
 * FailedAttempts and LockedUntilUtc, while wrong PINs use separate PinFailedAttempts, PinLockouts
 * and PinLockedUntilUtc counters.
 */
using System.Linq.Expressions;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Store;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Identity;

/// <summary>
/// Staff sign-in by PIN on a registered till. A PIN sits on top of the password rather than
/// replacing it: setting one takes the password, and wrong PINs lock only the PIN, for a
/// time that grows with each lockout, while the password still works.
/// </summary>
public sealed class PinService
{
    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly PasswordHasher _hasher;
    private readonly Audit _audit;
    private readonly IClock _clock;
    private readonly AuthService _auth;

    public PinService(IStoreDb db, UnitOfWork uow, PasswordHasher hasher, Audit audit, IClock clock, AuthService auth)
    { _db = db; _uow = uow; _hasher = hasher; _audit = audit; _clock = clock; _auth = auth; }

    /// <summary>
    /// Reads the caller's own row without tracking. SingleAsync throws unless exactly one row
    /// matches both the staff id and the tenant id.
    /// </summary>
    public async Task<PinStatusDto> StatusAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("profile.password");
        return Status(await _db.Staff.AsNoTracking().SingleAsync(x => x.Id == actor.StaffId && x.TenantId == actor.TenantId, ct));
    }

    public async Task<PinStatusDto> SetAsync(Actor actor, SetPinRequest r, CancellationToken ct)
    {
        actor.Require("profile.password");
        // A null PIN becomes empty and outer spaces are trimmed before the policy check, so " 1234
        // " is checked and hashed as "1234".
        string pin = (r.Pin ?? string.Empty).Trim();
        SignInPolicyDto policy = await SignInPolicyService.CurrentAsync(_db, ct);
        // PinProblem yields null when the PIN passes. The "pin.weak" code keeps its own message,
        // and any other code becomes "pin.invalid". Its text is fixed when PinMinLength is 4;
        // otherwise it uses the part of PinRule before the first comma. Either way the policy's
        // own message goes in the "pin" field.
        if (policy.PinProblem(pin) is { } bad)
        {
            throw bad.Code == "pin.weak"
                ? new DomainException("pin.weak", "Choose a PIN that is harder to guess than 1234 or 1111.",
                      new Dictionary<string, object?> { ["pin"] = bad.Message })
                : new DomainException("pin.invalid",
                      policy.PinMinLength == 4 ? "A PIN is 4 to 6 digits."
                          : $"This shop's PINs are {policy.PinRule.Split(',')[0]}.",
                      new Dictionary<string, object?> { ["pin"] = bad.Message });
        }

        // The PIN is the short factor: knowing it must be no easier than knowing the
        // password, so changing it takes the password.
        if (string.IsNullOrEmpty(r.CurrentPassword))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object?> { ["currentPassword"] = "Enter your password to set a PIN." });
        // Only the two hashes are read here, outside the write, so the password check and the
        // history lookup touch no tracked entity.
        var credentials = await _db.Staff.AsNoTracking()
            .Where(s => s.Id == actor.StaffId && s.TenantId == actor.TenantId)
            .Select(s => new { s.PasswordHash, s.PinHash })
            .SingleAsync(ct);
        // The password is verified once, and the result drives both the reuse check and the write.
        // With a wrong password the reuse check is skipped, so a wrong password is never answered
        // with a reuse error.
        bool passwordOk = _hasher.Verify(r.CurrentPassword, credentials.PasswordHash);
        // The current PinHash is passed along with the policy's PinHistory, so choosing the PIN
        // already in use can also count as reuse.
        if (passwordOk && CredentialHistory.Reused(_hasher, pin, await CredentialHistory.RecentAsync(_db, actor.StaffId,
                "pin", credentials.PinHash, policy.PinHistory, ct)))
            throw CredentialHistory.PinReused(policy.PinHistory);

        // Hashing happens before the transaction opens; the hash is left null when the password
        // failed, because that path never stores it.
        string? hash = passwordOk ? _hasher.Hash(pin) : null;
        DateTime now = _clock.UtcNow;
        (string Outcome, DateTime? LockedUntilUtc, PinStatusDto? Status) result =
            await _uow.WriteAsync(async () =>
            {
                Staff staff = await _db.Staff.SingleAsync(s => s.Id == actor.StaffId && s.TenantId == actor.TenantId, ct);
                // An active password lockout wins even over a correct password, and that attempt
                // is not counted.
                if (staff.LockedUntilUtc is { } frozen && frozen > now)
                    return ("locked", (DateTime?)frozen, (PinStatusDto?)null);
                if (!passwordOk)
                {
                    // With LockoutTries 5, the fifth wrong password sets LockedUntilUtc to now
                    // plus LockoutMinutes and restarts the count at 0. The attempt is then
                    // reported as locked instead of wrong.
                    staff.FailedAttempts++;
                    if (staff.FailedAttempts >= policy.LockoutTries)
                    {
                        staff.LockedUntilUtc = now.AddMinutes(policy.LockoutMinutes);
                        staff.FailedAttempts = 0;
                    }
                    return (staff.LockedUntilUtc is null ? "wrong" : "locked", staff.LockedUntilUtc, (PinStatusDto?)null);
                }
                // A correct password also clears any earlier failed password attempts.
                staff.FailedAttempts = 0;
                await CredentialHistory.RecordAsync(_db, staff, "pin", staff.PinHash, policy.PinHistory, now, ct);
                staff.PinHash = hash;
                staff.PinSetAtUtc = now;
                // A fresh PIN is a fresh piece of paper, so nothing is owed against it.
                staff.PinFailedAttempts = 0;
                staff.PinLockouts = 0;
                staff.PinLockedUntilUtc = null;
                // Version is raised on each real change to the row, as in ClearAsync.
                staff.Version++;
                _audit.Record(actor, actor.TenantId, "staff.pin_set", "staff", staff.Id);
                // A null outcome marks success; only this path carries a status.
                return ((string?)null, (DateTime?)null, (PinStatusDto?)Status(staff));
            }, ct);

        if (result.Outcome == "locked")
            throw SignInPolicyService.Locked(result.LockedUntilUtc ?? now.AddMinutes(policy.LockoutMinutes), now);
        if (result.Outcome == "wrong")
            throw new DomainException("validation.failed", "Your password is not correct.",
                new Dictionary<string, object?> { ["currentPassword"] = "This is not your password." });

        // Any outcome other than success has already thrown above, so Status is set here.
        return result.Status!;
    }

    /// <summary>
    /// Unlike SetAsync, removing a PIN asks for no password.
    /// </summary>
    public async Task<PinStatusDto> ClearAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("profile.password");
        SignInPolicyDto policy = await SignInPolicyService.CurrentAsync(_db, ct);
        return await _uow.WriteAsync(async () =>
        {
            Staff staff = await _db.Staff.SingleAsync(s => s.Id == actor.StaffId && s.TenantId == actor.TenantId, ct);
            // With no PIN there is nothing to record, so no history entry, version bump or audit
            // entry is written.
            if (staff.PinHash is null) return Status(staff);
            await CredentialHistory.RecordAsync(_db, staff, "pin", staff.PinHash, policy.PinHistory, _clock.UtcNow, ct);
            staff.PinHash = null;
            staff.PinSetAtUtc = null;
            staff.PinFailedAttempts = 0;
            staff.PinLockouts = 0;
            staff.PinLockedUntilUtc = null;
            staff.Version++;
            _audit.Record(actor, actor.TenantId, "staff.pin_clear", "staff", staff.Id);
            return Status(staff);
        }, ct);
    }

    /// <summary>
    /// Checks a PIN and counts the attempt in its own transaction, so a wrong PIN or a
    /// lockout is saved before the exception that reports it is thrown.
    /// </summary>
    internal async Task VerifyAsync(Staff candidate, string pin, CancellationToken ct)
    {
        // A missing PIN fails before any attempt is counted.
        if (candidate.PinHash is null)
            throw new DomainException("pin.not_set",
                $"{candidate.DisplayName} has not set a PIN yet. It is set under My profile.",
                new Dictionary<string, object?> { ["pin"] = "No PIN set." });

        // An empty or non-digit PIN is wrong without hashing, and it is still counted below as a
        // wrong attempt.
        bool ok = !string.IsNullOrEmpty(pin) && pin.All(char.IsDigit) && _hasher.Verify(pin, candidate.PinHash);
        DateTime now = _clock.UtcNow;

        SignInPolicyDto policy = await SignInPolicyService.CurrentAsync(_db, ct);
        (string outcome, int n, DateTime? until) = await _uow.WriteAsync(async () =>
        {
            // The row is read again by id inside the write, so the counters come from stored data
            // and not from the caller's copy, which SignInAsync reads untracked.
            Staff staff = await _db.Staff.SingleAsync(x => x.Id == candidate.Id, ct);
            // While locked, even a correct PIN is refused and not counted.
            if (staff.PinLockedUntilUtc is { } lockedUntil && lockedUntil > now)
                return ("locked", 0, (DateTime?)lockedUntil);

            if (ok)
            {
                // Counters are reset only when something is set, so a clean success changes
                // nothing.
                if (staff.PinFailedAttempts > 0 || staff.PinLockouts > 0 || staff.PinLockedUntilUtc is not null)
                {
                    staff.PinFailedAttempts = 0;
                    staff.PinLockouts = 0;
                    staff.PinLockedUntilUtc = null;
                }
                return ("ok", 0, (DateTime?)null);
            }

            // With LockoutTries 3, the first two wrong PINs report 2 and then 1 tries left, and
            // the third causes a lockout.
            staff.PinFailedAttempts++;
            if (staff.PinFailedAttempts < policy.LockoutTries)
                return ("wrong", policy.LockoutTries - staff.PinFailedAttempts, (DateTime?)null);

            staff.PinLockouts++;
            staff.PinFailedAttempts = 0;
            // With LockoutMinutes 5, successive lockouts last 5, 10, 20, 40 minutes and so on,
            // capped at 1440. PinLockouts falls back to 0 only after a correct PIN, or when the
            // PIN is set or cleared.
            TimeSpan lockTime = TimeSpan.FromMinutes(Math.Min(policy.LockoutMinutes * Math.Pow(2, staff.PinLockouts - 1), TimeSpan.FromDays(1).TotalMinutes));   // doubles with each later lockout, up to a day
            staff.PinLockedUntilUtc = now + lockTime;
            // The audit entry has no actor, because nobody is signed in at this point.
            _audit.Record(null, staff.TenantId, "staff.pin_locked", "staff", staff.Id, null,
                new { name = staff.DisplayName, minutes = (int)lockTime.TotalMinutes },
                $"{policy.LockoutTries} wrong PINs for {staff.DisplayName}");
            return ("locked_now", (int)lockTime.TotalMinutes, staff.PinLockedUntilUtc);
        }, ct);

        // The attempt has been saved, so the throws below do not undo it.
        if (outcome == "ok")
            return;
        if (outcome == "wrong")
            throw new DomainException("pin.wrong", $"Wrong PIN. {n} {(n == 1 ? "try" : "tries")} left.",
                new Dictionary<string, object?> { ["pin"] = "Wrong PIN.", ["triesLeft"] = n });
        // A fresh lock reports its full length. An existing one rounds the time left up, so 90
        // seconds gives 2 minutes.
        int minutes = outcome == "locked_now" ? n : (int)Math.Ceiling((until.Value - now).TotalMinutes);
        throw new DomainException("pin.locked",
            $"Too many wrong PINs for {candidate.DisplayName}. The PIN is locked for {minutes} {(minutes == 1 ? "minute" : "minutes")}; the password still works.",
            new Dictionary<string, object?> { ["lockedUntilUtc"] = until, ["minutes"] = minutes });
    }

    // -------------------------------------------------------------------------------
    // Terminal routes
    // -------------------------------------------------------------------------------

    /// <summary>
    /// The PIN pad on the sign-in page, before anyone has given a name. Deliberately narrow:
    /// an active name, and whether PINs work on this till at all. No counts, no "wrong PIN",
    /// and no staff at all when it is not this PC's job to sign people in.
    /// </summary>
    public async Task<PinSignInOptionsDto> OptionsAsync(Guid? deviceId, CancellationToken ct)
    {
        // A till problem yields an empty list with the reason rather than an exception.
        var (tenantId, pcProblem) = await RegisteredTillAsync(deviceId, ct);
        if (pcProblem is not null)
            return new PinSignInOptionsDto(false, pcProblem, Array.Empty<PinStaffDto>());

        DateTime now = _clock.UtcNow;
        StoreSettings settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        (Device? device, bool isStorePc) = await PcAccessService.DeviceAsync(_db, settings, deviceId, ct);
        // With no device id the store host device is used, as in RegisteredTillAsync.
        Guid pcId = deviceId ?? settings.StoreHostDeviceId;
        Dictionary<Guid, string> rules = await _db.StaffPcRules.AsNoTracking()
            .Where(r => r.DeviceId == pcId)
            .ToDictionaryAsync(r => r.StaffId, r => r.Rule, ct);
        // The database returns active staff of the tenant who have a PIN. Each is then filtered in
        // memory by PcAccessService.AllowsPerson, using that person's rule for this PC, or null
        // when there is none.
        List<Staff> eligible = (await _db.Staff.AsNoTracking()
            .Where(s => s.TenantId == tenantId && s.IsActive && s.PinHash != null)
            .ToListAsync(ct))
            .Where(s => PcAccessService.AllowsPerson(device, isStorePc, s, rules.GetValueOrDefault(s.Id))).ToList();
        // Names are sorted ignoring case. The last flag tells the pad whether the person's PIN is
        // locked right now.
        return new PinSignInOptionsDto(true, null, eligible
            .OrderBy(s => s.DisplayName, StringComparer.OrdinalIgnoreCase)
            .Select(s => new PinStaffDto(s.Id, s.DisplayName, Initials(s.DisplayName), s.Role.ToString().ToLowerInvariant(),
                s.PinLockedUntilUtc is { } until && until > now))
            .ToList());
    }

    public async Task<LoginResponse> SignInAsync(PinLoginRequest r, Guid? deviceId, CancellationToken ct)
    {
        // The till first, and before anything specific to the person: a name is not worth
        // checking when PINs do not work here.
        (Guid tenantId, string? pcProblem) = await RegisteredTillAsync(deviceId, ct);
        if (pcProblem is not null)
            throw new DomainException("pin.not_here", pcProblem);

        // An inactive person, or someone of another tenant, gets the same answer as an unknown id.
        Staff? candidate = await _db.Staff.AsNoTracking().SingleOrDefaultAsync(s => s.Id == r.StaffId && s.TenantId == tenantId && s.IsActive, ct);
        if (candidate is null)
            throw new DomainException("pin.unknown_staff", "Choose your name from the list.",
                new Dictionary<string, object?> { ["staffId"] = "Choose your name." });
        Staff staff = candidate;

        // VerifyAsync throws on any failure, and its counter changes are already written by then.
        await VerifyAsync(staff, r.Pin, ct);

        return await _uow.WriteAsync(async () =>
        {
            // A tracked copy is loaded afresh for the session write. PC access and password expiry
            // are checked only after the PIN was accepted, so counters reset by VerifyAsync stay
            // reset even if these checks throw.
            Staff tracked = await _db.Staff.SingleAsync(s => s.Id == staff.Id, ct);
            StoreSettings settings = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
            await _auth.CheckPcAsync(tracked, settings, deviceId, ct);
            if (SignInPolicyService.MustChange(tracked, settings, _clock.UtcNow))
                throw AuthService.PasswordExpired(tracked, withPin: true);
            _audit.Record(null, tracked.TenantId, "auth.pin_sign_in", "staff", tracked.Id,
                null, new { who = tracked.DisplayName, device = string.IsNullOrWhiteSpace(r.DeviceName) ? "unknown" : r.DeviceName.Trim() });
            return await _auth.OpenPinSessionAsync(tracked, r.DeviceName, deviceId, ct);
        }, ct);
    }

    /// <summary>
    /// Turns PIN sign-in on or off for one approved till of the actor's branch.
    /// </summary>
    public async Task SetDeviceAsync(Actor actor, Guid deviceId, bool enabled, CancellationToken ct)
    {
        actor.Require("store.configure");
        await _uow.WriteAsync(async () =>
        {
            // The device must belong to the actor's tenant and branch, or NotFoundException is
            // thrown.
            Device device = await _db.Devices.SingleOrDefaultAsync(
                d => d.Id == deviceId && d.TenantId == actor.TenantId && d.BranchId == actor.BranchId, ct)
                ?? throw new NotFoundException("device", deviceId);
            // A device that is not active is refused even when PIN sign-in is being turned off.
            if (device.Status != DeviceStatus.Active)
                throw new DomainException("terminals.revoked",
                    "This till's pairing was withdrawn; pair it again before allowing PIN sign-in.");
            // The audit entry records the old and new values and is written only when the flag
            // actually changes.
            if (device.PinSignIn != enabled)
            {
                _audit.Record(actor, actor.TenantId, "terminal.pin_sign_in", "device", device.Id,
                    new { enabled = device.PinSignIn }, new { enabled, device = device.Name });
                device.PinSignIn = enabled;
            }
            return true;
        }, ct);
    }

    // -------------------------------------------------------------------------------

    /// <summary>
    /// The tenant the till belongs to and, when PINs cannot be used on it, why not. Without a
    /// device id the store PC is meant; otherwise the device must be an approved till of
    /// this store's branch.
    /// </summary>
    private async Task<(Guid TenantId, string? Problem)> RegisteredTillAsync(Guid? deviceId, CancellationToken ct)
    {
        // A missing settings row returns Guid.Empty as the tenant, together with the problem.
        StoreSettings? settings = await _db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (settings is null)
            return (Guid.Empty, "This store has not been set up yet.");
        Guid id = deviceId ?? settings.StoreHostDeviceId;
        Device? device = await _db.Devices.AsNoTracking().SingleOrDefaultAsync(
            d => d.Id == id && d.BranchId == settings.BranchId, ct);
        // The device must be active and in the settings' branch. An explicit device id must also
        // be a Terminal, while the store host device may be of any kind.
        if (device is null || device.Status != DeviceStatus.Active || (deviceId is not null && device.Kind != DeviceKind.Terminal))
            return (settings.TenantId, "This PC is not a registered till of this store. Sign in with your password.");

        if (device.PinSignIn)
            return (settings.TenantId, null);
        string message = deviceId is null
            ? "Sign-in with a PIN is off on the store PC. The owner can turn it on under Staff & counters."
            : "Sign-in with a PIN is off on this till. The owner can turn it on under Staff & counters.";
        return (settings.TenantId, message);
    }

    private static PinStatusDto Status(Staff s) =>
        new(s.PinHash is not null, s.PinSetAtUtc, s.PinLockedUntilUtc);

    /// <summary>
    /// Takes the first letter of up to two words, upper-cased, so "jo van dyke" gives "JV". A null
    /// or blank name gives an empty string.
    /// </summary>
    public static string Initials(string name) =>
        string.Concat((name ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Take(2).Select(p => char.ToUpperInvariant(p[0])));
}
