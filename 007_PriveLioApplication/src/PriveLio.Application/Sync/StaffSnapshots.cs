/*
 * Builds the tenant's staff roster for the paired store's branch, hashes it two ways, and queues
 * it as an outbox event only when it differs from the last remembered snapshot.
 * PublishIfChangedAsync reads the settings, gets the payload and hashes from BuildAsync, and
 * compares them with snapshot memory. It then writes the outbox entry inside the unit of work and
 * remembers the new hashes with the current time.
 */
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Contracts;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>Publishes the paired branch's staff roster to the cloud when it has changed.</summary>
/// <remarks>A roster whose membership, names, roles and activity are unchanged is re-announced
/// at most once per refresh window, so newer sign-ins still reach the cloud.
/// </remarks>
public sealed class StaffSnapshots
{
    public const string EventType = "store.staff_snapshot";
    /// <summary>
    /// Minimum gap between sends of a roster whose only change is sign-in times: after a send at
    /// 10:00, a sign-in-only change seen at 10:05 is held back, and a check at 10:15 or later sends
    /// it.
    /// </summary>
    public static readonly TimeSpan SignInRefresh = TimeSpan.FromMinutes(15);

    private readonly IStoreDb db;
    private readonly Outbox outbox;
    private readonly IClock clock;
    private readonly UnitOfWork uow;
    private readonly CloudSnapshotMemory memory;

    public StaffSnapshots(IStoreDb db, Outbox outbox, IClock clock, UnitOfWork uow, CloudSnapshotMemory memory)
    {
        this.db = db;
        this.outbox = outbox;
        this.clock = clock;
        this.uow = uow;
        this.memory = memory;
    }

    public async Task<bool> PublishIfChangedAsync(CancellationToken ct)
    {
        var s = await db.StoreSettings.AsNoTracking().SingleOrDefaultAsync(ct);
        if (s is null || !s.IsPaired) return false;

        var (payload, identity, content) = await BuildAsync(s, ct);
        var now = clock.UtcNow;
        var last = await memory.LastAsync(db, s.BranchId, EventType, ct);
        // With no remembered snapshot or a different identity the roster always publishes; with
        // equal identity, a clock reading earlier than the stored time counts as the window having
        // elapsed.
        if (last is not null && last.Identity == identity)
        {
            // Same roster: skip when the full content is unchanged or the refresh window
            // has not elapsed yet.
            if (last.Content == content
                || now - last.AtUtc < SignInRefresh && now >= last.AtUtc)
                return false;
        }

        await uow.WriteAsync(async () =>
        {
            await outbox.AddAsync(CloudChangeService.CloudActor(s, null),
                EventType, "staff_list", s.BranchId, payload, ct);
            return true;
        }, ct);
        // Memory is updated only after WriteAsync returns, so a failed write leaves the previous
        // snapshot as the comparison base.
        memory.Remember(EventType, new(identity, content, now));
        return true;
    }

    private async Task<(object Payload, string Identity, string Content)> BuildAsync(
        Domain.Store.StoreSettings s, CancellationToken ct)
    {
        // SingleAsync throws when the settings name a branch with no row.
        var branch = await db.Branches.AsNoTracking().SingleAsync(b => b.Id == s.BranchId, ct);

        // Staff are read for the whole tenant, inactive ones included, not filtered by branch.
        var rows = await db.Staff.AsNoTracking()
            .Where(x => x.TenantId == s.TenantId)
            .Select(x => new
            {
                x.Id, x.DisplayName, x.Username,
                x.Role, x.IsActive,
            })
            .ToListAsync(ct);

        // Latest recorded sign-in per worker.
        var signIns = await db.StaffSessions.AsNoTracking()
            .Where(x => x.TenantId == s.TenantId)
            .GroupBy(x => x.StaffId)
            .Select(g => new { StaffId = g.Key, At = g.Max(x => x.CreatedAtUtc) })
            .ToDictionaryAsync(x => x.StaffId, x => x.At, ct);
        // Rows are ordered before hashing because a different row order would serialize to
        // different JSON and so change both hashes; a role printed as ShiftLead becomes
        // shift_lead.
        var ordered = rows
            .OrderBy(x => x.Role)
            .ThenBy(x => x.DisplayName, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Username, StringComparer.Ordinal)
            .Select(x => new
            {
                x.Id,
                 x.DisplayName,
                 x.Username,
                 Role = JsonNamingPolicy.SnakeCaseLower.ConvertName(x.Role.ToString()),
                RoleRaw = x.Role.ToString(),
                Active = x.IsActive,
                LastSignInUtc = signIns.TryGetValue(x.Id, out var at)
                    ? (DateTime?)at
                    : null,
            })
            .ToList();
        // The identity fingerprint leaves out sign-in times; the content digest covers everything.
        var identity = RequestHash.OfText(JsonSerializer.Serialize(ordered.Select(p =>
            new { p.Id, p.DisplayName, p.Username, p.Role, p.Active }), ApiJson.Options));
        // Adds RoleRaw and LastSignInUtc, so a new sign-in changes this hash while the identity
        // hash stays equal.
        var content = RequestHash.OfText(JsonSerializer.Serialize(ordered, ApiJson.Options));
        // The payload carries both hashes next to the rows.
        return (new
        {
            sourceBranchId = s.BranchId,
            branchCode = branch.Code,
            rows = ordered,
            identityHash = identity,
            contentHash = content,
        }, identity, content);
    }
}
