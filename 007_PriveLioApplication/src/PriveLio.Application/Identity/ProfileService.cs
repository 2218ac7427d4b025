/*
 * Lets a signed-in staff member change their own password. The request is checked against the
 * current sign-in policy, and the current password is verified against the stored hash before any
 * write. A single write then does one of two things: it counts a failed attempt toward lockout, or
 * it stores the new hash, records the old one in history and revokes the member's other open
 * sessions. The status returned from the write becomes an exception or a count of revoked sessions
 * once the write has finished.
 */
using Microsoft.EntityFrameworkCore;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;

namespace PriveLio.Application.Identity;

/// Self-service account maintenance. Each staff member can change THEIR OWN password.
///
/// To change a password you must show the CURRENT one, and a wrong current password counts towards the sign-in
/// lockout. Once the new password is accepted, EVERY OTHER session of that staff member is revoked; the session
/// doing the changing carries on.
public sealed class ProfileService
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly PasswordHasher hasher;
    private readonly Audit audit;
    private readonly IClock clock;
    public const int MinimumLength = 8;

    public ProfileService(IStoreDb db, UnitOfWork uow, PasswordHasher hasher, Audit audit, IClock clock)
    { this.db = db; this.uow = uow; this.hasher = hasher; this.audit = audit; this.clock = clock; }

    public async Task<PasswordChangedDto> ChangePasswordAsync(Actor actor, string? currentToken, ChangeMyPasswordRequest r, CancellationToken ct)
    {
        actor.Require("profile.password");
        SignInPolicyDto policy = await SignInPolicyService.CurrentAsync(db, ct);
        var bad = new Dictionary<string, object?>();
        if (string.IsNullOrEmpty(r.CurrentPassword)) bad["currentPassword"] = "Enter your current password.";
        var problem = policy.PasswordProblem(r.NewPassword);
        if (problem is not null) bad["newPassword"] = problem;
        else if (r.NewPassword == r.CurrentPassword) bad["newPassword"] = "Choose a password different from the current one.";
        if (bad.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", bad);

        // The hash is read and verified outside the write, so only database changes happen inside
        // it.
        string stored = await db.Staff.AsNoTracking()
            .Where(s => s.Id == actor.StaffId && s.TenantId == actor.TenantId)
            .Select(s => s.PasswordHash).SingleAsync(ct);
        bool currentOk = hasher.Verify(r.CurrentPassword, stored);
        // Reuse is checked only when the current password is right; a wrong one goes on to be
        // counted as a failed attempt instead.
        if (currentOk && CredentialHistory.Reused(hasher, r.NewPassword,
            await CredentialHistory.RecentAsync(db, actor.StaffId, "password", stored, policy.PasswordHistory, ct)))
            throw CredentialHistory.PasswordReused(policy.PasswordHistory, "newPassword", null);
        string? hash = currentOk ? hasher.Hash(r.NewPassword) : null;
        // The caller's own session is matched by this hash and left out of revocation.
        string? keep = string.IsNullOrWhiteSpace(currentToken) ? null : RequestHash.OfText(currentToken);
        var now = clock.UtcNow;

        var (revoked, status, until) = await uow.WriteAsync(async () =>
        {
            var staff = await db.Staff.SingleAsync(s => s.Id == actor.StaffId && s.TenantId == actor.TenantId, ct);
            // The lock is checked first. While locked, attempts are not counted and the password
            // is not changed, even if the current one is right.
            if (staff.LockedUntilUtc is { } lockedUntil && lockedUntil > now) return (0, "locked", (DateTime?)lockedUntil);
            if (!currentOk)
            {
                staff.FailedAttempts++;
                // With LockoutTries 5, the fifth wrong attempt locks the account for
                // LockoutMinutes and resets the counter to 0, so counting starts fresh after the
                // lock.
                if (staff.FailedAttempts >= policy.LockoutTries)
                {
                    staff.LockedUntilUtc = now.AddMinutes(policy.LockoutMinutes);
                    staff.FailedAttempts = 0;
                }
                audit.Record(actor, actor.TenantId, "staff.password_change_refused", "staff", staff.Id,
                    null, null, "The current password was not correct.");
                return (0, staff.LockedUntilUtc is null ? "wrong" : "locked", staff.LockedUntilUtc);
            }
            // The old hash goes into history before it is overwritten, so later changes can refuse
            // it.
            await CredentialHistory.RecordAsync(db, staff, "password", staff.PasswordHash,
                policy.PasswordHistory, now, ct);
            staff.PasswordHash = hash!;
            staff.PasswordChangedAtUtc = now;
            staff.MustChangePassword = false;
            staff.FailedAttempts = 0;
            staff.LockedUntilUtc = null;
            staff.Version++;
            var others = await db.StaffSessions
                .Where(s => s.StaffId == staff.Id && s.RevokedAtUtc == null && s.TokenHash != keep)
                .ToListAsync(ct);
            foreach (var s in others) s.RevokedAtUtc = now;
            audit.Record(actor, actor.TenantId, "staff.password_change", "staff", staff.Id,
                after: new { revokedSessions = others.Count });
            return (others.Count, (string?)null, (DateTime?)null);
        }, ct);

        // Errors are raised only after the write returns, so a counted attempt or a new lock is
        // saved even though the call fails.
        if (status == "locked") throw SignInPolicyService.Locked(until ?? now.AddMinutes(policy.LockoutMinutes), now);
        if (status == "wrong") throw new DomainException("validation.failed", "Your current password is not correct.",
            new Dictionary<string, object?> { ["currentPassword"] = "This is not your current password." });
        return new PasswordChangedDto(revoked);
    }
}
