using PriveLio.Application.Identity;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Sync;

/// <summary>Joins a new branch to a business that already exists in the cloud: allowed only on a fresh
/// install, the branch code must not already be one of the business's branches, then the store is set up
/// under the business's tenant and paired with the same pairing code.</summary>
public sealed class BusinessJoinService(IStoreDb db, ICloudClient cloud, SetupService setup, CloudSyncService sync)
{
    public async Task<JoinBusinessResponse> JoinAsync(JoinBusinessRequest r, CancellationToken ct)
    {
        if (await db.StoreSettings.AnyAsync(ct))
            throw new ConflictException("setup.already_done", "This store is already set up.");
        if (!Uri.TryCreate((r.CloudUrl ?? string.Empty).Trim().TrimEnd('/') + "/", UriKind.Absolute, out var url)
            || (url.Scheme != Uri.UriSchemeHttps && !url.IsLoopback))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["cloudUrl"] = "Use the https:// address of PriveLio Cloud." });
        var code = (r.PairingCode ?? string.Empty).Trim();
        var info = await cloud.PairingInfoAsync(url, code, ct);
        var tenantId = info.StoreTenantId ?? throw new DomainException("join.no_business_yet",
            $"No store PC of {info.BusinessName} is connected to PriveLio Cloud yet. Set up the first branch as a new business and pair it; then add the others this way.");
        var branchCode = (r.BranchCode ?? string.Empty).Trim().ToUpperInvariant();
        if (info.Branches.Any(b => string.Equals(b.Code, branchCode, StringComparison.OrdinalIgnoreCase)))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["branchCode"] = $"{branchCode} is already a branch of {info.BusinessName}. Use this branch's own code." });
        await setup.SetupAsync(new SetupRequest(info.BusinessName, r.BranchName, branchCode, r.Address, r.Phone,
            r.CounterName, r.OwnerUsername, r.OwnerDisplayName, r.OwnerPassword, null), ct, tenantId: tenantId);
        // Pair with the same code, joining the tenant set up above.
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var owner = await db.Staff.AsNoTracking()
            .SingleAsync(s => s.TenantId == tenantId && s.Role == StaffRole.Owner, ct);
        var actor = new Actor(owner.Id, owner.DisplayName, StaffRole.Owner,
            Permissions.For(StaffRole.Owner), tenantId, settings.BranchId, "setup", Guid.NewGuid());
        var status = await sync.PairAsync(actor, new PairStoreRequest(url.ToString(), code), ct);
        return new JoinBusinessResponse(info.BusinessName, branchCode, status);
    }
}
