namespace PriveLio.Application.Identity;

using Microsoft.EntityFrameworkCore;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;

/// <summary>
/// The credential reuse window: a password or PIN may not repeat any of the
/// last N values the account used, the current one included. The window is the
/// store's opt-in setting (0 lets anything repeat); every value an account
/// replaces is kept at most the window's length back, so only the live rows
/// per account are ever decisive.
/// </summary>
public static class CredentialHistory
{
    /// <summary>The password kind.</summary>
    public const string Password = "password";

    /// <summary>The PIN kind.</summary>
    public const string Pin = "pin";

    /// <summary>The credentials an account has used, newest first: the live one, then the window's.</summary>
    public static async Task<IReadOnlyList<string>> RecentAsync(IStoreDb db, Guid staffId, string kind,
        string? current, int count, CancellationToken ct)
    {
        if (count <= 0)
        {
            return [];
        }

        var hashes = new List<string>();
        if (current is { Length: > 0 })
        {
            hashes.Add(current);
        }

        var keep = count - hashes.Count;
        if (keep > 0)
        {
            hashes.AddRange(await db.StaffCredentialHistory.AsNoTracking()
                .Where(h => h.StaffId == staffId && h.Kind == kind)
                .OrderByDescending(h => h.ReplacedAtUtc)
                .Select(h => h.Hash)
                .Take(keep)
                .ToListAsync(ct));
        }

        return hashes;
    }

    /// <summary>Whether a candidate matches any of the account's recent credentials.</summary>
    public static bool Reused(PasswordHasher hasher, string candidate, IReadOnlyList<string> hashes) =>
        candidate is not null && hashes.Any(h => hasher.Verify(candidate, h));

    /// <summary>
    /// Keeps a replaced credential, trimmed to the window's newest values.
    /// </summary>
    public static async Task RecordAsync(IStoreDb db, Staff staff, string kind, string? replacedHash,
        int count, DateTime now, CancellationToken ct)
    {
        if (count <= 0 || replacedHash is null or { Length: 0 })
        {
            return; // the account had no credential of this kind (nothing was replaced)
        }

        var existing = await db.StaffCredentialHistory
            .Where(h => h.StaffId == staff.Id && h.Kind == kind)
            .OrderByDescending(h => h.ReplacedAtUtc)
            .ToListAsync(ct);
        // Keep the credential this change replaced, strictly later than the
        // account's newest kept one: a row per change, in order, so the window
        // is a count of changes even where the clock repeats a tick.
        var replacedAt = existing.Count > 0 && existing[0].ReplacedAtUtc >= now
            ? existing[0].ReplacedAtUtc.AddTicks(1)
            : now;
        db.StaffCredentialHistory.Add(new StaffCredentialHistory
        {
            Id = Ids.New(),
            TenantId = staff.TenantId,
            StaffId = staff.Id,
            Kind = kind,
            Hash = replacedHash,
            ReplacedAtUtc = replacedAt,
        });
        // Window minus this change: the account's values then number exactly
        // the window.
        foreach (var stale in existing.Skip(count - 1))
        {
            db.StaffCredentialHistory.Remove(stale);
        }
    }

    /// <summary>
    /// Trims every account's rows of a kind to the window. Run after a window
    /// decrease, so lowering it releases accounts without more writes; each
    /// account then keeps no more rows than the window needs.
    /// </summary>
    public static async Task PruneAsync(IStoreDb db, string kind, int count, CancellationToken ct)
    {
        var rows = await db.StaffCredentialHistory.Where(h => h.Kind == kind).ToListAsync(ct);
        foreach (var account in rows.GroupBy(r => r.StaffId))
        {
            foreach (var stale in account.OrderByDescending(r => r.ReplacedAtUtc).Skip(Math.Max(0, count)))
            {
                db.StaffCredentialHistory.Remove(stale);
            }
        }
    }

    /// <summary>
    /// Password reuse refused, with a message that reads in both forms.
    /// </summary>
    public static DomainException PasswordReused(int count, string field, string? whose = null) =>
        new("validation.failed", "Please correct the highlighted fields.",
            new Dictionary<string, object> { [field] = count == 1
                ? (whose is null ? "This is your current password" : $"This is {whose}'s current password") + ": choose a new one."
                : $"{(whose is null ? "You have" : $"{whose} has")} used this password recently. This shop does not allow any of the last {count} passwords again: choose another." });

    /// <summary>
    /// PIN reuse refused, with a message that reads in both forms.
    /// </summary>
    public static DomainException PinReused(int count) =>
        new("pin.reused", count == 1
            ? "This is your current PIN: choose a new one."
            : $"You have used this PIN recently. This shop does not allow any of your last {count} PINs again.",
            new Dictionary<string, object> { [Pin] = count == 1
                ? "Your current PIN."
                : $"One of your last {count} PINs." });
}
