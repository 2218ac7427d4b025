using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Identity;

/// <summary>
/// What a role <i>effectively</i> holds — its immutable code set
/// (<see cref="Permissions"/>) plus its tenant-editable <see cref="RoleSetting"/> switches.
/// Two grants are switches the owner may set for some roles and not others; both have a fixed
/// set of roles that can hold them at all — the one place that makes "hide it from a cashier"
/// and "but not mean it" the same statement.
/// </summary>
public static class RoleGrants
{
    /// <summary>Roles the owner may give wholesale.</summary>
    public static readonly IReadOnlySet<StaffRole> WholesaleSettable = new HashSet<StaffRole> { StaffRole.Cashier };

    /// <summary>
    /// Roles the owner may give the owner's own cash. That is a manager role only —
    /// an owner always records it personally and has no setting for it, so listing them here
    /// would let a value be saved that nothing could read.
    /// </summary>
    public static readonly IReadOnlySet<StaffRole> OwnerCashSettable = new HashSet<StaffRole> { StaffRole.Manager };

    /// <summary>Roles quick catalog entry is offered to when the shop allows it.</summary>
    public static readonly IReadOnlySet<StaffRole> QuickAddWhenAllowed = new HashSet<StaffRole> { StaffRole.Cashier };

    /// <summary>The codes <paramref name="role"/> holds, given its settings row and the shop's quick-add mode.</summary>
    public static IReadOnlySet<string> Held(StaffRole role, RoleSetting? row, string quickAdd = "off")
    {
        var held = new HashSet<string>(Permissions.For(role));

        if (WholesaleSettable.Contains(role) && row?.WholesaleSwitch == true)
        {
            held.Add("sale.wholesale");
        }

        if (OwnerCashSettable.Contains(role) && row?.OwnerCash == true)
        {
            held.Add("cash.owner");
        }

        if (quickAdd == "cashiers" && QuickAddWhenAllowed.Contains(role))
        {
            held.Add("catalog.quick_add");
        }

        return held;
    }

    /// <summary>Async wrapper for pages that resolve from a delegate.</summary>
    public static async Task<IReadOnlySet<string>> HeldAsync(IStoreDb db, Guid tenantId, StaffRole role, CancellationToken ct)
    {
        var quickAdd = await QuickAddModeAsync(db, ct);
        var row = WholesaleSettable.Contains(role) || OwnerCashSettable.Contains(role)
            ? await db.RoleSettings.AsNoTracking().SingleOrDefaultAsync(r => r.TenantId == tenantId && r.Role == role, ct)
            : null;
        return Held(role, row, quickAdd);
    }

    /// <summary>
    /// Every role's effective code set, read once — so a sign-in or a permissions listing
    /// costs two queries instead of one per role.
    /// </summary>
    public static async Task<Func<StaffRole, IReadOnlySet<string>>> AllAsync(IStoreDb db, Guid tenantId, CancellationToken ct)
    {
        var rows = await db.RoleSettings.AsNoTracking().Where(r => r.TenantId == tenantId).ToDictionaryAsync(r => r.Role, ct);
        var quickAdd = await QuickAddModeAsync(db, ct);
        return role => Held(role, rows.GetValueOrDefault(role), quickAdd);
    }

    public static async Task<string> QuickAddModeAsync(IStoreDb db, CancellationToken ct)
        => ProductSettingsService.QuickAddModeOf(await db.StoreSettings.AsNoTracking().Select(s => s.QuickAddMode).SingleOrDefaultAsync(ct));

    /// <summary>
    /// The wholesale setting for one role, or <c>null</c> for a role that has no prices to
    /// switch.
    /// </summary>
    public static RoleWholesaleDto? WholesaleOf(StaffRole role, RoleSetting? row)
        => Permissions.For(role).Contains("sale.post")
            ? new RoleWholesaleDto(DiscountLimitService.RoleKey(role), Held(role, row).Contains("sale.wholesale"), WholesaleSettable.Contains(role), row?.Version ?? 0)
            : null;

    /// <summary>
    /// The owner-cash setting for one role, or <c>null</c> for a role that may not record it.
    /// Owners always hold it.
    /// </summary>
    public static RoleOwnerCashDto? OwnerCashOf(StaffRole role, RoleSetting? row)
        => role == StaffRole.Owner || OwnerCashSettable.Contains(role)
            ? new RoleOwnerCashDto(DiscountLimitService.RoleKey(role), Held(role, row).Contains("cash.owner"), OwnerCashSettable.Contains(role), row?.Version ?? 0)
            : null;
}

/// <summary>Saves a role's tenant-editable grants.</summary>
public sealed class RoleGrantService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock)
{
    public async Task<RoleWholesaleDto> SaveWholesaleAsync(Actor actor, string role, SaveRoleWholesaleRequest r, CancellationToken ct)
    {
        actor.Require("staff.manage");

        if (!Enum.TryParse<StaffRole>(role, ignoreCase: true, out var target) || !Enum.IsDefined(target) || int.TryParse(role, out _))
        {
            throw new NotFoundException("Role", role);
        }

        if (!RoleGrants.WholesaleSettable.Contains(target))
        {
            throw new DomainException(
                "role.wholesale_fixed",
                Permissions.For(target).Contains("sale.wholesale")
                    ? "Owners and managers always may switch a bill between retail and wholesale prices."
                    : "This role does not bill, so it has no prices to switch.",
                new Dictionary<string, object?> { ["allowed"] = "Only a cashier's can be changed." });
        }

        await uow.WriteAsync(async () =>
        {
            var row = await db.RoleSettings.SingleOrDefaultAsync(x => x.TenantId == actor.TenantId && x.Role == target, ct);
            var current = row?.Version ?? 0;

            if (current != r.ExpectedVersion)
            {
                throw new ConflictException(
                    "concurrency.version_mismatch",
                    "This role was changed by someone else. Reload and try again.",
                    new Dictionary<string, object?> { ["expected"] = r.ExpectedVersion, ["current"] = current });
            }

            var before = row?.WholesaleSwitch ?? false;
            if (row is null)
            {
                row = new RoleSetting { TenantId = actor.TenantId, Role = target, Version = 0 };
                db.RoleSettings.Add(row);
            }

            row.WholesaleSwitch = r.Allowed;
            row.Version++;
            row.UpdatedAtUtc = clock.UtcNow;

            audit.Record(actor, actor.TenantId, "role.wholesale", "role_settings", actor.TenantId,
                new { role = DiscountLimitService.RoleKey(target), allowed = before },
                new { role = DiscountLimitService.RoleKey(target), allowed = r.Allowed },
                null);

            return true;
        }, ct);

        var saved = await db.RoleSettings.AsNoTracking().SingleOrDefaultAsync(x => x.TenantId == actor.TenantId && x.Role == target, ct);
        return RoleGrants.WholesaleOf(target, saved)!;
    }

    public async Task<RoleOwnerCashDto> SaveOwnerCashAsync(Actor actor, string role, SaveRoleOwnerCashRequest r, CancellationToken ct)
    {
        actor.Require("staff.manage");

        if (!Enum.TryParse<StaffRole>(role, ignoreCase: true, out var target) || !Enum.IsDefined(target) || int.TryParse(role, out _))
        {
            throw new NotFoundException("Role", role);
        }

        if (!RoleGrants.OwnerCashSettable.Contains(target))
        {
            throw new DomainException(
                "role.owner_cash_fixed",
                target == StaffRole.Owner
                    ? "Owners always may record the owner's own cash."
                    : "Only managers may be given the owner's own cash; other roles never record it.",
                new Dictionary<string, object?> { ["allowed"] = "Only a manager's can be changed." });
        }

        await uow.WriteAsync(async () =>
        {
            var row = await db.RoleSettings.SingleOrDefaultAsync(x => x.TenantId == actor.TenantId && x.Role == target, ct);
            var current = row?.Version ?? 0;

            if (current != r.ExpectedVersion)
            {
                throw new ConflictException(
                    "concurrency.version_mismatch",
                    "This role was changed by someone else. Reload and try again.",
                    new Dictionary<string, object?> { ["expected"] = r.ExpectedVersion, ["current"] = current });
            }

            var before = row?.OwnerCash ?? false;
            if (row is null)
            {
                row = new RoleSetting { TenantId = actor.TenantId, Role = target, Version = 0 };
                db.RoleSettings.Add(row);
            }

            row.OwnerCash = r.Allowed;
            row.Version++;
            row.UpdatedAtUtc = clock.UtcNow;

            audit.Record(actor, actor.TenantId, "role.owner_cash", "role_settings", actor.TenantId,
                new { role = DiscountLimitService.RoleKey(target), allowed = before },
                new { role = DiscountLimitService.RoleKey(target), allowed = r.Allowed },
                null);

            return true;
        }, ct);

        var saved = await db.RoleSettings.AsNoTracking().SingleOrDefaultAsync(x => x.TenantId == actor.TenantId && x.Role == target, ct);
        return RoleGrants.OwnerCashOf(target, saved)!;
    }
}
