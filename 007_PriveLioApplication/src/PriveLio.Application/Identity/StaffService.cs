/*
 * Manages a tenant's staff accounts (listing, creating, updating and resetting passwords), and
 * every public method first requires the "staff.manage" permission on the acting Actor. Request
 * validation, password-policy checks and hashing happen before any write; the checks that depend
 * on current data run inside _uow.WriteAsync together with the entity changes, session revocation
 * and audit record. These are the licence seat check, username uniqueness, optimistic version and
 * last-owner rules. RevokeSessionsAsync only stamps tracked session rows and saves nothing itself;
 * both callers invoke it inside the write delegate.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using PriveLio.Application.Licensing;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Contracts.V1;

namespace PriveLio.Application.Identity;

public sealed partial class StaffService
{
    /// <summary>
    /// The whole username must be 3 to 32 characters of lowercase letters, digits, dot, underscore
    /// or dash. Input is lowercased first, so "Anna.B" becomes "anna.b" and passes, while "ab"
    /// fails on length.
    /// </summary>
    [GeneratedRegex("^[a-z0-9._-]{3,32}$")]
    private static partial Regex UsernamePattern();

    private readonly IStoreDb _db;
    private readonly UnitOfWork _uow;
    private readonly PasswordHasher _hasher;
    private readonly Audit _audit;
    private readonly IClock _clock;
    private readonly ILicenceTerms _licence;

    public StaffService(IStoreDb db, UnitOfWork uow, PasswordHasher hasher, Audit audit, IClock clock, ILicenceTerms licence)
    { _db = db; _uow = uow; _hasher = hasher; _audit = audit; _clock = clock; _licence = licence; }

    public async Task<IReadOnlyList<StaffSummaryDto>> ListAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("staff.manage");
        // Inactive staff are included; rows are ordered by the numeric order of the Role enum,
        // then by display name.
        var list = await _db.Staff
            .AsNoTracking()
            .Where(s => s.TenantId == actor.TenantId)
            .OrderBy(s => s.Role)
            .ThenBy(s => s.DisplayName)
            .ToListAsync(ct);

        // PC access rule summaries, keyed by staff id.
        var rules = await PcAccessService.SummariesAsync(_db, ct);
        // Staff with no entry in the rules map get the default value for PcRules.
        return list.Select(s => ToDto(s) with { PcRules = rules.GetValueOrDefault(s.Id) }).ToList();
    }

    public async Task<StaffSummaryDto> CreateAsync(Actor actor, CreateStaffRequest r, CancellationToken ct)
    {
        actor.Require("staff.manage");
        // A missing username becomes an empty string, which fails the pattern and is reported
        // under "username" rather than throwing a null error.
        var username = (r.Username ?? string.Empty).Trim().ToLowerInvariant();
        var role = ParseRole(r.Role);

        // The password policy is known before we get anywhere near the database, so settle the
        // field-level problems - including a weak password - up front and report them together.
        var problems = new Dictionary<string, object>();
        if (!UsernamePattern().IsMatch(username))
            problems["username"] = "Use 3–32 lowercase letters, digits, dot, dash or underscore.";
        if (string.IsNullOrWhiteSpace(r.DisplayName))
            problems["displayName"] = "Enter the person's name.";
        var policy = await SignInPolicyService.CurrentAsync(_db, ct);
        if (policy.PasswordProblem(r.Password) is { } passwordProblem)
            problems["password"] = passwordProblem;
        // All field problems found above are thrown in one exception, so a bad username, a missing
        // name and a weak password are reported together.
        if (problems.Count > 0)
            throw new DomainException("validation.failed", "Please correct the highlighted fields.", problems);

        var hash = _hasher.Hash(r.Password);

        // The licence's user limit is checked against the active staff accounts.
        var limits = (await _licence.CurrentGrantAsync(ct))?.Limits;

        var s = await _uow.WriteAsync(async () =>
        {
            // Passing null for the exclusion counts every active account, and the new member is
            // added as one more seat.
            await EnsureWithinUserLimitAsync(actor, limits, null, role, ct);

            // Uniqueness is per tenant on the normalised username, so the same username may exist
            // in another tenant.
            var clash = await _db.Staff.AnyAsync(x => x.TenantId == actor.TenantId && x.Username == username, ct);
            if (clash)
                throw new DomainException(
                    "validation.failed", "Please correct the highlighted fields.",
                    new Dictionary<string, object> { ["username"] = "This username is already taken." });

            var now = _clock.UtcNow;
            var member = new Staff
            {
                Id = Ids.New(),
                TenantId = actor.TenantId,
                Username = username,
                DisplayName = r.DisplayName.Trim(),
                Role = role,
                PasswordHash = hash,
                CreatedAtUtc = now,
                PasswordChangedAtUtc = now,
                MustChangePassword = r.MustChange ?? true,
            };
            _db.Staff.Add(member);

            _audit.Record(actor, actor.TenantId, "staff.create", "staff", member.Id, null,
                new { member.Username, member.DisplayName, member.Role, member.MustChangePassword });

            return member;
        }, ct);

        return ToDto(s);
    }

    public async Task<StaffSummaryDto> UpdateAsync(Actor actor, Guid id, UpdateStaffRequest r, CancellationToken ct)
    {
        actor.Require("staff.manage");
        // The role is parsed before anything is loaded, so an unknown role is rejected without
        // touching the database.
        var role = ParseRole(r.Role);
        if (string.IsNullOrWhiteSpace(r.DisplayName))
            throw new DomainException(
                "validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["displayName"] = "Enter the person's name." });

        // Reactivating a person adds an active user, so a full seat count is refused just like
        // creating one.
        var limits = (await _licence.CurrentGrantAsync(ct))?.Limits;

        var s = await _uow.WriteAsync(async () =>
        {
            var staff = await _db.Staff.SingleOrDefaultAsync(x => x.Id == id && x.TenantId == actor.TenantId, ct)
                        ?? throw new NotFoundException("Staff member", id);

            // Seats are checked only when an inactive account is being reactivated; the new role
            // is passed, so reactivating someone as owner also counts an owner seat.
            if (r.IsActive && !staff.IsActive)
                await EnsureWithinUserLimitAsync(actor, limits, staff.Id, role, ct);

            // Optimistic concurrency: the client must send the version it last read, and the
            // increment below makes any older copy stale.
            if (staff.Version != r.ExpectedVersion)
                throw new ConflictException("concurrency.version_mismatch",
                    "This account was changed by someone else. Reload and try again.");

            // An actor may still rename themselves, but cannot deactivate their own account or
            // change their own role.
            if (staff.Id == actor.StaffId && (!r.IsActive || role != staff.Role))
                throw new DomainException(
                    "staff.self_change", "You cannot deactivate your own account or change your own role.");

            // True when a currently active owner is being demoted or deactivated. With two active
            // owners, demoting one finds the other and succeeds; with a single owner the change
            // fails with staff.last_owner.
            var deactivatingOwner = staff.Role == StaffRole.Owner && staff.IsActive
                                    && (role != StaffRole.Owner || !r.IsActive);
            if (deactivatingOwner)
            {
                var otherActiveOwners = await _db.Staff.AnyAsync(
                    x => x.TenantId == actor.TenantId && x.Id != staff.Id
                         && x.Role == StaffRole.Owner && x.IsActive, ct);
                if (!otherActiveOwners)
                    throw new DomainException("staff.last_owner", "The store must keep at least one active owner.");
            }

            // This snapshot is taken before the fields change so the audit entry can show old
            // against new values.
            var before = new { staff.DisplayName, staff.Role, staff.IsActive };
            staff.DisplayName = r.DisplayName.Trim();
            staff.Role = role;
            staff.IsActive = r.IsActive;
            staff.Version++;

            // Deactivation or a role change ends every live session, so no existing login keeps
            // working under the previous role or for an inactive account.
            if (!r.IsActive || before.Role != role)
                await RevokeSessionsAsync(staff.Id, ct);

            _audit.Record(actor, actor.TenantId, "staff.update", "staff", staff.Id,
                before, new { staff.DisplayName, staff.Role, staff.IsActive });

            return staff;
        }, ct);

        return ToDto(s);
    }

    public async Task ResetPasswordAsync(Actor actor, Guid id, ResetPasswordRequest r, CancellationToken ct)
    {
        actor.Require("staff.manage");

        // The password policy is enforced before anything is loaded.
        var policy = await SignInPolicyService.CurrentAsync(_db, ct);
        SignInPolicyService.CheckPassword(policy, r.NewPassword, "newPassword");

        // This no-tracking read takes only the name and current hash, which are needed for the
        // reuse check before the write begins.
        var existing = await _db.Staff
                           .AsNoTracking()
                           .Where(s => s.Id == id && s.TenantId == actor.TenantId)
                           .Select(s => new { s.DisplayName, s.PasswordHash })
                           .SingleOrDefaultAsync(ct)
                       ?? throw new NotFoundException("Staff member", id);

        // A replacement that matches one of the recent passwords is refused; the person's name is
        // only mentioned when someone else's password is being reset.
        var recentPasswords = await CredentialHistory.RecentAsync(
            _db, id, "password", existing.PasswordHash, policy.PasswordHistory, ct);
        if (CredentialHistory.Reused(_hasher, r.NewPassword, recentPasswords))
            throw CredentialHistory.PasswordReused(policy.PasswordHistory, "newPassword",
                id == actor.StaffId ? null : existing.DisplayName);

        var hash = _hasher.Hash(r.NewPassword);

        await _uow.WriteAsync(async () =>
        {
            // The row is loaded again, tracked, inside the write, and a NotFoundException is still
            // raised if it vanished after the first read.
            var staff = await _db.Staff.SingleOrDefaultAsync(s => s.Id == id && s.TenantId == actor.TenantId, ct)
                        ?? throw new NotFoundException("Staff member", id);

            // The outgoing password and PIN go into the history before they are replaced.
            var now = _clock.UtcNow;
            await CredentialHistory.RecordAsync(_db, staff, "password", staff.PasswordHash, policy.PasswordHistory, now, ct);
            await CredentialHistory.RecordAsync(_db, staff, "pin", staff.PinHash, policy.PinHistory, now, ct);

            staff.PasswordHash = hash;
            staff.PasswordChangedAtUtc = now;
            // If unset, a reset of someone else's password forces a change at next sign-in, while
            // resetting one's own does not.
            staff.MustChangePassword = r.MustChange ?? staff.Id != actor.StaffId;
            // The failed-attempt count and lockout are cleared so the person can sign in with the
            // new password straight away.
            staff.FailedAttempts = 0;
            staff.LockedUntilUtc = null;
            // A password reset also clears the PIN; the audit entry notes whether one was set.
            var hadPin = staff.PinHash != null;
            staff.PinHash = null;
            staff.PinSetAtUtc = null;
            staff.PinFailedAttempts = 0;
            staff.PinLockouts = 0;
            staff.PinLockedUntilUtc = null;
            // Bumping the version makes any UpdateAsync sent with the pre-reset version fail with
            // a version conflict.
            staff.Version++;

            await RevokeSessionsAsync(staff.Id, ct);

            // PinCleared appears in the audit payload only when a PIN existed before the reset.
            _audit.Record(actor, actor.TenantId, "staff.password_reset", "staff", staff.Id, null,
                hadPin
                    ? new { PinCleared = true, staff.MustChangePassword }
                    : (object)new { staff.MustChangePassword });

            return true;
        }, ct);
    }

    /// <summary>
    /// Sets one shared timestamp on every session of this staff member that has not yet been
    /// revoked; sessions already revoked keep their original time. Changes are left on tracked
    /// entities for the caller's write to persist.
    /// </summary>
    private async Task RevokeSessionsAsync(Guid staffId, CancellationToken ct)
    {
        var now = _clock.UtcNow;
        var live = await _db.StaffSessions
            .Where(s => s.StaffId == staffId && s.RevokedAtUtc == null)
            .ToListAsync(ct);
        foreach (var session in live)
            session.RevokedAtUtc = now;
    }

    /// <summary>
    /// TryParse is case-insensitive and also accepts numeric strings, so "7" could parse to an
    /// undefined value; IsDefined rejects that. A null or unknown name fails TryParse and gives the
    /// same field error.
    /// </summary>
    private static StaffRole ParseRole(string role)
    {
        if (!Enum.TryParse<StaffRole>(role, ignoreCase: true, out var parsed)
            || !Enum.IsDefined(parsed))
        {
            throw new DomainException(
                "validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object>
                {
                    ["role"] = "Choose owner, manager, cashier, accountant, warehouse or auditor."
                });
        }
        return parsed;
    }

    /// <summary>
    /// Confirms that one more ACTIVE login may be added under the store's current licence,
    /// and throws the plan-limit error when the user limit is already reached.
    /// </summary>
    private async Task EnsureWithinUserLimitAsync(
        Actor actor, GrantLimits? limits, Guid? except, StaffRole role, CancellationToken ct)
    {
        // No user limit in the grant - nothing to enforce.
        if (limits?.Users is not { } max)
            return;

        // The account named by except, if any, is left out of both counts.
        var active = await _db.Staff.CountAsync(
            x => x.TenantId == actor.TenantId && x.IsActive && x.Id != except, ct);
        var ownerSeats = await _db.Staff.CountAsync(
            x => x.TenantId == actor.TenantId && x.IsActive && x.Id != except
                 && x.Role == StaffRole.Owner, ct);
        // The prospective totals are passed to Counted, which decides against max. For example,
        // with 4 active accounts of which 1 is an owner, adding a cashier passes (5, 1) and adding
        // an owner passes (5, 2).
        if (limits.Counted(active + 1, ownerSeats + (role == StaffRole.Owner ? 1 : 0)) <= max)
            return;

        // Without a separate owner-seat allowance the message speaks of active accounts on this
        // store PC; otherwise it speaks of branch logins with the owner excluded.
        if (limits.OwnerSeats is null)
            throw PlanLimitErrors.Reached(
                "licence.user_limit", max,
                "active staff account", "active staff accounts",
                " on this store PC");

        // A business-wide total is only mentioned when it differs from this branch's limit.
        var across = limits.StaffTotal is { } total && total != max
            ? $" ({total} for the whole business, shared between its branches)"
            : string.Empty;
        throw PlanLimitErrors.Reached(
            "licence.user_limit", max,
            "staff login", "staff logins",
            $" on this branch{across}; the owner is not counted");
    }

    /// <summary>
    /// The role is sent lowercased, for example Owner becomes "owner". PcRules is not set here;
    /// ListAsync fills it in afterwards with a with-expression.
    /// </summary>
    private static StaffSummaryDto ToDto(Staff s) => new(
        s.Id, s.Username, s.DisplayName, s.Role.ToString().ToLowerInvariant(),
        s.IsActive, s.Version, s.CreatedAtUtc, s.MustChangePassword);
}
