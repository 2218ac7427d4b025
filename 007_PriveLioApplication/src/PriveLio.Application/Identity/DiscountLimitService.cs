namespace PriveLio.Application.Identity;

using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

/// <summary>
/// The owner's table of discount ceilings, one row per non-owner role: what
/// share of a bill's value the role may take off by discount button or line
/// override. A blank ceiling means the role follows the shop-wide limit; an
/// unlisted role resolves, in effect, to that same limit. The owner has no row:
/// hasn't one to set.
/// </summary>
public sealed class DiscountLimitService
{
    private IStoreDb _db;
    private UnitOfWork _uow;
    private Audit _audit;
    private IClock _clock;

    /// <summary>The roles the table holds: every role but the owner's.</summary>
    public static readonly IReadOnlyList<StaffRole> Settable =
        Enum.GetValues<StaffRole>().Where(role => role != StaffRole.Owner).ToList();

    public DiscountLimitService(IStoreDb db, UnitOfWork uow, Audit audit, IClock clock)
    {
        _db = db;
        _uow = uow;
        _audit = audit;
        _clock = clock;
    }

    /// <summary>
    /// The ceiling a role is held to, in percent of the bill's value: the
    /// role's own limit, else (for a role other than the owner's) the
    /// shop-wide limit. The owner has no ceiling, and nor does a role holding
    /// sale.price_override with no configured limit of its own.
    /// </summary>
    public static decimal? Effective(StaffRole role, decimal shopLimit, decimal? ownLimit) =>
        role switch
        {
            StaffRole.Owner => null,
            _ => ownLimit ?? (Permissions.For(role).Contains("sale.price_override") ? (decimal?)null : shopLimit),
        };

    /// <summary>
    /// Whether a discount is within a limit: limits are percentages of the
    /// gross value, so the discount is measured against it, never the reverse.
    /// A null limit covers everything.
    /// </summary>
    public static bool Covers(decimal? limit, decimal discount, decimal gross) =>
        limit is not { } l || discount <= 0 || discount * 100 <= gross * l;

    /// <summary>
    /// A discount as a percentage of the bill; what a refused one is reported
    /// as, against the limit stated the same way.
    /// </summary>
    public static decimal Percent(decimal discount, decimal gross) =>
        gross > 0
            ? decimal.Round(discount * 100 / gross, 2, MidpointRounding.AwayFromZero)
            : 0;

    /// <summary>
    /// The whole table: every role with its effective and its own ceiling,
    /// exactly as computed from the rows it is handed.
    /// </summary>
    public static IReadOnlyList<RoleDiscountLimitDto> Of(StoreSettings s, IEnumerable<RoleSetting> rows)
    {
        var byRole = rows.ToDictionary(r => r.Role);
        return new[] { StaffRole.Owner }
            .Concat(Settable)
            .Select(role =>
            {
                var row = byRole.GetValueOrDefault(role);
                return new RoleDiscountLimitDto(RoleKey(role), Effective(role, s.MaxDiscountPercent, row?.MaxDiscountPercent),
                    row?.MaxDiscountPercent, row?.Version ?? 0);
            })
            .ToList();
    }

    /// <summary>Every role's ceilings, owner's included.</summary>
    public async Task<IReadOnlyList<RoleDiscountLimitDto>> AllAsync(Guid tenantId, CancellationToken ct)
    {
        var s = await _db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var rows = await _db.RoleSettings.AsNoTracking().Where(r => r.TenantId == tenantId).ToListAsync(ct);
        return Of(s, rows);
    }

    /// <summary>
    /// A role's ceiling: its own, else the shop-wide limit. Null for the owner.
    /// </summary>
    public async Task<decimal?> LimitAsync(Guid tenantId, StaffRole role, CancellationToken ct)
    {
        if (role == StaffRole.Owner)
        {
            return null;
        }

        var shop = await _db.StoreSettings.AsNoTracking().Select(s => s.MaxDiscountPercent).SingleAsync(ct);
        var own = await _db.RoleSettings.AsNoTracking()
            .Where(r => r.TenantId == tenantId && r.Role == role)
            .Select(r => r.MaxDiscountPercent)
            .SingleOrDefaultAsync(ct);
        return Effective(role, shop, own);
    }

    /// <summary>Saves a role's ceiling; null follows the shop-wide limit. The owner has no row.</summary>
    public async Task<RoleDiscountLimitDto> SaveAsync(Actor actor, string role, SaveRoleDiscountLimitRequest r, CancellationToken ct)
    {
        actor.Require("staff.manage");
        var staffRole = ParseRole(role);
        if (staffRole == StaffRole.Owner)
        {
            throw new DomainException("role.owner_unlimited", "The owner's role has no discount limit.",
                new Dictionary<string, object> { ["maxDiscountPercent"] = "The owner may give any discount." });
        }

        if (r.MaxDiscountPercent is { } maxPercent && (maxPercent < 0 || maxPercent > 100 || decimal.Round(maxPercent, 2) != maxPercent))
        {
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["maxDiscountPercent"] = "Enter a percentage from 0 to 100, with at most 2 decimals, or leave it blank for the shop's limit." });
        }

        await _uow.WriteAsync(async () =>
        {
            var row = await _db.RoleSettings.SingleOrDefaultAsync(x => x.TenantId == actor.TenantId && (int)x.Role == (int)staffRole, ct);
            var db = row?.Version ?? 0;
            if (db != r.ExpectedVersion)
            {
                throw new ConflictException("concurrency.version_mismatch",
                    "This role's limit was changed by someone else. Reload and try again.",
                    new Dictionary<string, object> { ["expected"] = r.ExpectedVersion, ["current"] = db });
            }

            var before = row?.MaxDiscountPercent;
            if (row is null)
            {
                row = new RoleSetting { TenantId = actor.TenantId, Role = staffRole, Version = 0 };
                _db.RoleSettings.Add(row);
            }

            row.MaxDiscountPercent = r.MaxDiscountPercent;
            row.Version++;
            row.UpdatedAtUtc = _clock.UtcNow;
            _audit.Record(actor, actor.TenantId, "role.discount_limit", "role_settings", actor.TenantId,
                new { role = RoleKey(staffRole), max = before },
                new { role = RoleKey(staffRole), max = r.MaxDiscountPercent });
            return true;
        }, ct);

        return (await AllAsync(actor.TenantId, ct)).Single(x => x.Role == RoleKey(staffRole));
    }
    /// <summary>A role's key.</summary>
    public static string RoleKey(StaffRole role) => role.ToString().ToLowerInvariant();

    /// <summary>Parses a role key case-insensitively.</summary>
    private static StaffRole ParseRole(string role)
    {
        if (!Enum.TryParse<StaffRole>(role, ignoreCase: true, out var staffRole)
            || !Enum.IsDefined(staffRole)
            || int.TryParse(role, out _))
        {
            throw new NotFoundException("Role", role);
        }

        return staffRole;
    }
}
