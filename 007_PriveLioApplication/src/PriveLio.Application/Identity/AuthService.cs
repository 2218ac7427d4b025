using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Identity;

/// <summary>
/// Username + password sessions. Tokens are random; only their SHA-256 hash is stored,
/// so a database leak cannot be replayed against the API.
///
/// Password checking is part of the store's sign-in policy (<see cref="SignInPolicyDto"/>):
/// accounts lock out after repeated failures, and can be made to change their password,
/// either on a schedule or when an administrator issues a reset. Those checks read
/// wall-clock time, so — unlike sale posting — they must not replay.
/// </summary>
public sealed class AuthService(
    IStoreDb db,
    PasswordHasher hasher,
    StoreInfoService storeInfo,
    IClock clock,
    PostingGate gate,
    Audit audit)
{
    public static readonly TimeSpan SessionLifetime = TimeSpan.FromHours(12);

    public Task<LoginResponse> LoginAsync(LoginRequest r, CancellationToken ct)
        => LoginAsync(r, deviceId: null, ct);

    /// <summary>
    /// Signs a person in. The device is only consulted when the store has per-PC sign-in
    /// turned on and status sign-in is off — otherwise <see cref="PcAccessService"/> answers
    /// for every device the same way.
    /// </summary>
    public async Task<LoginResponse> LoginAsync(LoginRequest r, Guid? deviceId, CancellationToken ct)
    {
        var username = (r.Username ?? string.Empty).Trim().ToLowerInvariant();
        var now = clock.UtcNow;

        var candidate = await db.Staff.AsNoTracking().SingleOrDefaultAsync(s => s.Username == username, ct);

        // The missing-account answer uses the same code and message as the wrong-password one.
        if (candidate is null || !candidate.IsActive)
            throw new DomainException("auth.invalid", "The username or password is not correct.");

        // Decide password validity before the gate: hashing is deliberately slow, and it must not
        // hold cash, stock or document numbering hostage while it runs.
        var passwordOk = hasher.Verify(r.Password ?? string.Empty, candidate.PasswordHash);

        using (await gate.EnterAsync(ct))
        {
            var staff = await db.Staff.SingleAsync(s => s.Id == candidate.Id, ct);
            var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);

            await CheckPasswordAsync(staff, passwordOk, SignInPolicyService.Of(settings), now, ct);

            // The password is checked first, so a wrong password at the wrong PC still looks
            // exactly like a wrong password and counts toward lockout.
            var (device, isStorePc) = await CheckPcAsync(staff, settings, deviceId, ct);

            if (SignInPolicyService.MustChange(staff, settings, now))
            {
                // The cleared attempts and lockout must survive the exception, so they are saved
                // before it is thrown.
                await db.SaveChangesAsync(ct);
                throw PasswordExpired(staff);
            }

            var (token, session) = NewSession(staff, r.DeviceName, deviceId, now);
            await db.SaveChangesAsync(ct);

            var held = await HeldHereAsync(staff, device, isStorePc, ct);
            var info = await storeInfo.GetAsync(ct);
            return new LoginResponse(token, session.ExpiresAtUtc, ToDto(staff, held), info);
        }
    }

    /// <summary>
    /// Applies the store's sign-in policy to a login that might succeed: counts or lifts
    /// lockouts, and throws when the attempt must not get a session.
    ///
    /// Runs inside the posting gate. Outside it, two requests arriving together would both
    /// read "one attempt so far"; the later save would overwrite the record of the earlier one,
    /// so an attacker would get more guesses than the policy allows.
    /// </summary>
    private async Task CheckPasswordAsync(
        Staff staff, bool passwordOk, SignInPolicyDto policy, DateTime now, CancellationToken ct)
    {
        if (staff.LockedUntilUtc is { } lockedUntil && lockedUntil > now)
            throw SignInPolicyService.Locked(lockedUntil, now);

        if (!passwordOk)
        {
            // The count is per account, not per PC, so moving to another machine does not
            // buy a fresh allowance of guesses.
            staff.FailedAttempts++;
            if (staff.FailedAttempts >= policy.LockoutTries)
            {
                staff.LockedUntilUtc = now.AddMinutes(policy.LockoutMinutes);
                staff.FailedAttempts = 0;
            }
            await db.SaveChangesAsync(ct);
            throw new DomainException("auth.invalid", "The username or password is not correct.");
        }

        // Cleared only once the password has been proved.
        staff.FailedAttempts = 0;
        staff.LockedUntilUtc = null;
    }

    /// <summary>
    /// The per-PC leg of the gate, shared by every door a person can open a session through.
    ///
    /// The caller checks the password first, so "you are not registered here" is only ever
    /// said to someone who already held one — never to a guess. See <see cref="PcAccessService"/>
    /// for the switches involved.
    /// </summary>
    internal async Task<(Device?, bool isStorePc)> CheckPcAsync(
        Staff staff, StoreSettings settings, Guid? deviceId, CancellationToken ct)
    {
        var (device, isStorePc) = await PcAccessService.DeviceAsync(db, settings, deviceId, ct);
        var rule = await PcAccessService.PersonRuleAsync(db, staff.Id, deviceId ?? settings.StoreHostDeviceId, ct);

        if (!PcAccessService.AllowsPerson(device, isStorePc, staff, rule))
        {
            // The password check above made a change that has to survive the exception.
            await db.SaveChangesAsync(ct);
            throw PcAccessService.NotHere(device, staff, rule);
        }
        return (device, isStorePc);
    }

    /// <summary>Shared so every sign-in path words an expired password the same way.</summary>
    internal static DomainException PasswordExpired(Staff staff, bool withPin = false)
    {
        var firstUse = staff.MustChangePassword
                    && staff.PasswordChangedAtUtc == staff.CreatedAtUtc;

        return firstUse
            ? withPin
                ? new DomainException("auth.password_expired",
                    "This is your first sign-in. Sign in with the password you were given once " +
                    "to choose your own; your PIN works after that.",
                    new Dictionary<string, object?> { ["username"] = staff.Username, ["reason"] = "first" })
                : new DomainException("auth.password_expired",
                    "This is your first sign-in. Choose a password of your own to sign in.",
                    new Dictionary<string, object?> { ["username"] = staff.Username, ["reason"] = "first" })
            : withPin
                ? new DomainException("auth.password_expired",
                    (staff.MustChangePassword
                        ? "Your password was reset. Sign in with the password you were given once to choose your own; "
                        : "Your password has expired. Sign in with your password once to choose a new one; ") +
                    "your PIN works again after that.",
                    new Dictionary<string, object?> { ["username"] = staff.Username, ["reason"] = staff.MustChangePassword ? "reset" : "expired" })
                : new DomainException("auth.password_expired",
                    staff.MustChangePassword
                        ? "Your password was reset. Choose a new password of your own to sign in."
                        : "Your password has expired. Choose a new one to sign in.",
                    new Dictionary<string, object?> { ["username"] = staff.Username, ["reason"] = staff.MustChangePassword ? "reset" : "expired" });
    }

    private async Task<IReadOnlySet<string>> HeldHereAsync(
        Staff staff, Device? device, bool isStorePc, CancellationToken ct)
        => PcAccessService.Limit(
            await RoleGrants.HeldAsync(db, staff.TenantId, staff.Role, ct),
            device, isStorePc, staff.Role);

    /// <summary>
    /// Signing in by PIN is a session too: it is how a counter is worked between password
    /// logins, and it expires like any other session.
    /// </summary>
    internal async Task<LoginResponse> OpenPinSessionAsync(
        Staff staff, string? deviceName, Guid? deviceId, CancellationToken ct)
    {
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var (device, isStorePc) = await PcAccessService.DeviceAsync(db, settings, deviceId, ct);
        var (token, session) = NewSession(staff, deviceName, deviceId, clock.UtcNow);
        await db.SaveChangesAsync(ct);

        var held = await HeldHereAsync(staff, device, isStorePc, ct);
        var info = await storeInfo.GetAsync(ct);
        return new LoginResponse(token, session.ExpiresAtUtc, ToDto(staff, held), info);
    }

    private (string Token, StaffSession Session) NewSession(
        Staff staff, string? deviceName, Guid? deviceId, DateTime now)
    {
        var token = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_');

        var session = new StaffSession
        {
            Id = Ids.New(),
            TenantId = staff.TenantId,
            StaffId = staff.Id,
            TokenHash = RequestHash.OfText(token),
            DeviceName = string.IsNullOrWhiteSpace(deviceName) ? "unknown" : deviceName.Trim(),
            DeviceId = deviceId,
            CreatedAtUtc = now,
            ExpiresAtUtc = now + SessionLifetime,
            LastSeenAtUtc = now,
        };
        db.StaffSessions.Add(session);
        return (token, session);
    }

    /// <summary>Resolves a session token into an actor, or null if missing/expired/revoked.</summary>
    /// <remarks>
    /// Every request does this lookup first, so it must not take the posting gate.
    /// </remarks>
    public Task<Actor?> AuthenticateAsync(string token, Guid correlationId, CancellationToken ct)
        => AuthenticateAsync(token, correlationId, deviceId: null, ct);

    /// <summary>
    /// A session is pinned to the computer it was signed in on, and the client must say
    /// which computer it is on. A session presented from any other device is not accepted.
    /// </summary>
    public async Task<Actor?> AuthenticateAsync(string token, Guid correlationId, Guid? deviceId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;

        var hash = RequestHash.OfText(token);
        var now = clock.UtcNow;
        var session = await db.StaffSessions.AsNoTracking().SingleOrDefaultAsync(s => s.TokenHash == hash, ct);
        // Minting a session needs the password and the PC gate; spending it at another machine
        // would need neither, so the device must match.
        if (session is null || session.RevokedAtUtc is not null || session.ExpiresAtUtc <= now
            || session.DeviceId != deviceId)
            return null;

        var staff = await db.Staff.AsNoTracking().SingleOrDefaultAsync(s => s.Id == session.StaffId && s.IsActive, ct);
        var settings = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (staff is null || settings is null || settings.TenantId != staff.TenantId) return null;

        var (device, isStorePc) = await PcAccessService.DeviceAsync(db, settings, deviceId, ct);
        if (!PcAccessService.AllowsPerson(device, isStorePc, staff,
                await PcAccessService.PersonRuleAsync(db, staff.Id, deviceId ?? settings.StoreHostDeviceId, ct)))
            return null;

        return new Actor(
            staff.Id,
            staff.DisplayName,
            staff.Role,
            await HeldHereAsync(staff, device, isStorePc, ct),
            staff.TenantId,
            settings.BranchId,
            session.DeviceName,
            correlationId);
    }

    /// <summary>Acts as a staff member directly.</summary>
    public async Task<Actor?> ActorForStaffAsync(Guid staffId, string? deviceName, Guid correlationId, CancellationToken ct)
    {
        var staff = await db.Staff.AsNoTracking().SingleOrDefaultAsync(s => s.Id == staffId && s.IsActive, ct);
        var settings = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (staff is null || settings is null || settings.TenantId != staff.TenantId) return null;

        return new Actor(
            staff.Id,
            staff.DisplayName,
            staff.Role,
            await RoleGrants.HeldAsync(db, staff.TenantId, staff.Role, ct),
            staff.TenantId,
            settings.BranchId,
            deviceName,
            correlationId);
    }

    public async Task LogoutAsync(string token, CancellationToken ct)
    {
        var hash = RequestHash.OfText(token);
        // Serialised with the sign-in path, which also writes StaffSessions.
        using (await gate.EnterAsync(ct))
        {
            var session = await db.StaffSessions.SingleOrDefaultAsync(s => s.TokenHash == hash, ct);
            if (session is not null && session.RevokedAtUtc is null)
            {
                session.RevokedAtUtc = clock.UtcNow;
                await db.SaveChangesAsync(ct);
            }
        }
    }

    public async Task<StaffDto> MeAsync(Actor actor, CancellationToken ct)
    {
        var staff = await db.Staff.AsNoTracking().SingleAsync(s => s.Id == actor.StaffId, ct);
        return ToDto(staff, actor.Permissions);
    }

    public static StaffDto ToDto(Staff s, IReadOnlySet<string>? held = null) =>
        new(s.Id, s.Username, s.DisplayName, s.Role.ToString().ToLowerInvariant(),
            (held ?? Permissions.For(s.Role)).Order().ToList(), s.PinHash is not null);
    // PIN hash is never sent to clients.

    /// <summary>
    /// Signs in and, in the same step, completes a forced password change — after a reset,
    /// on first use, or when the password has expired.
    ///
    /// Exactly one password attempt is spent, same as any other sign-in. A wrong one counts
    /// toward lockout and answers exactly as it always has.
    /// </summary>
    public async Task<LoginResponse> ChangeExpiredPasswordAsync(
        ChangeExpiredPasswordRequest r, Guid? deviceId, CancellationToken ct)
    {
        var username = (r.Username ?? string.Empty).Trim().ToLowerInvariant();
        var policy = await SignInPolicyService.CurrentAsync(db, ct);

        // Caught before the password is even looked at, so a mistyped new password never
        // costs the person a lockout.
        var problems = new Dictionary<string, object?>();
        if (string.IsNullOrEmpty(r.CurrentPassword))
            problems["currentPassword"] = "Enter your current password.";
        var newProblem = policy.PasswordProblem(r.NewPassword);
        if (newProblem is not null) problems["newPassword"] = newProblem;
        else if (r.NewPassword == r.CurrentPassword)
            problems["newPassword"] = "Choose a password different from the current one.";
        if (problems.Count > 0) throw new DomainException("validation.failed",
            "Please correct the highlighted fields.", problems);

        var candidate = await db.Staff.AsNoTracking().SingleOrDefaultAsync(s => s.Username == username, ct);
        if (candidate is null || !candidate.IsActive)
            throw new DomainException("auth.invalid", "The username or password is not correct.");

        // Hashing before the gate, and failures recorded inside it — the same split
        // LoginAsync makes, for the same reason. The reuse check hashes too, so it also
        // runs before the gate.
        var passwordOk = hasher.Verify(r.CurrentPassword, candidate.PasswordHash);

        var reused = passwordOk && CredentialHistory.Reused(hasher, r.NewPassword,
            await CredentialHistory.RecentAsync(
                db, candidate.Id, "password", candidate.PasswordHash, policy.PasswordHistory, ct));
        string? newHash = passwordOk && !reused ? hasher.Hash(r.NewPassword) : null;
        var now = clock.UtcNow;

        using (await gate.EnterAsync(ct))
        {
            var staff = await db.Staff.SingleAsync(s => s.Id == candidate.Id, ct);
            var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);

            await CheckPasswordAsync(staff, passwordOk, SignInPolicyService.Of(settings), now, ct);

            var (device, isStorePc) = await CheckPcAsync(staff, settings, deviceId, ct);

            var mustChange = staff.MustChangePassword;
            var firstUse = mustChange
                           && staff.PasswordChangedAtUtc == staff.CreatedAtUtc;

            // An account whose password has not expired is told so; this endpoint is not a
            // second way to change a password.
            if (!SignInPolicyService.MustChange(staff, settings, now))
            {
                await db.SaveChangesAsync(ct);
                throw new DomainException("auth.password_not_expired",
                    "Your password has not expired. Sign in with it, then change it under My profile if you wish.");
            }

            if (reused)
            {
                // The typed password WAS the current one — the problem to report is the reuse,
                // not a blanket "wrong password".
                await db.SaveChangesAsync(ct);
                throw CredentialHistory.PasswordReused(policy.PasswordHistory, "newPassword");
            }

            // The password being retired goes into the history.
            await CredentialHistory.RecordAsync(db, staff, "password",
                staff.PasswordHash, SignInPolicyService.Of(settings).PasswordHistory, now, ct);
            staff.PasswordHash = newHash!;
            staff.PasswordChangedAtUtc = now;
            staff.MustChangePassword = false;
            staff.Version++;

            // Every session this account was holding ends here.
            foreach (var s in await db.StaffSessions.Where(x => x.StaffId == staff.Id && x.RevokedAtUtc == null).ToListAsync(ct))
                s.RevokedAtUtc = now;

            var held = await HeldHereAsync(staff, device, isStorePc, ct);
            audit.Record(
                new Actor(staff.Id, staff.DisplayName, staff.Role, held, staff.TenantId,
                          settings.BranchId, r.DeviceName ?? "unknown", Guid.NewGuid()),
                staff.TenantId, "staff.password_expired_change", "staff", staff.Id,
                before: null, after: new { expired = !mustChange, reset = mustChange && !firstUse, firstUse });

            var (token, session) = NewSession(staff, r.DeviceName, deviceId, now);
            await db.SaveChangesAsync(ct);

            var info = await storeInfo.GetAsync(ct);
            return new LoginResponse(token, session.ExpiresAtUtc, ToDto(staff, held), info);
        }
    }
}
