/*
 * Builds the Account tab view: after a permission check it reads the licence status and grant, the
 * single store-settings row, and live counts of active counters, staff, owners and terminals, then
 * pairs each count with its licence cap. Check now refreshes the licence and announcements before
 * rebuilding the same view. Portal links use the first valid host among the paired and update
 * cloud settings.
 */
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Licensing;

/// <summary>The Account tab read model and the "Check now" action.</summary>
public sealed class AccountService(
    IStoreDb db,
    LicenceService licence,
    AnnouncementService announcements,
    UpdateOptions updateOptions,
    UpdateService updates)
{
    public async Task<AccountDto> GetAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("account.manage");

        var status = await licence.StatusAsync(ct);
        var grant = await licence.CurrentGrantAsync(ct);
        // SingleAsync throws when the settings table has no row or more than one.
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        var counters = await db.Counters.AsNoTracking().CountAsync(
            c => c.BranchId == actor.BranchId && c.IsActive, ct);
        var staff = await db.Staff.AsNoTracking().CountAsync(
            s => s.TenantId == actor.TenantId && s.IsActive, ct);
        var owners = await db.Staff.AsNoTracking().CountAsync(
            s => s.TenantId == actor.TenantId && s.IsActive && s.Role == StaffRole.Owner, ct);
        var tills = await db.Devices.AsNoTracking().CountAsync(
            d => d.BranchId == actor.BranchId && d.Kind == DeviceKind.Terminal && d.Status == DeviceStatus.Active,
            ct);

        // Uses the grant's own seat rule when it has limits; with no grant or no limits, every
        // active staff member counts.
        var counted = grant?.Limits?.Counted(staff, owners) ?? staff;
        // LAN tills count as allowed when no grant exists; the owner-seat flag is false when
        // OwnerSeats is null or zero.
        var usage = new AccountUsageDto(
            counters,
            status.MaxCounters,
            counted,
            status.MaxUsers,
            tills,
            grant is null || grant.Allows("lan_tills"),
            status.MaxStaffTotal,
            grant?.Limits?.OwnerSeats is > 0);
        var available = updates.Status(actor).Available;
        return new AccountDto(
            status,
            usage,
            Portal(settings.CloudUrl, updateOptions.CloudUrl, settings.IsPaired),
            UpdateOptions.BuildVersion,
            available?.Version,
            announcements.LastCheckedAtUtc);
    }

    /// <summary>"Check now": the licence refresh followed by the announcement re-read, returning
    /// the fresh consolidated view.</summary>
    public async Task<AccountDto> CheckNowAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("account.manage");
        // The licence refresh runs first, then the announcement refresh, and the final re-read
        // returns data that reflects both.
        await licence.RefreshAsync(ct);
        await announcements.RefreshAsync(ct);
        return await GetAsync(actor, ct);
    }

    /// <summary>The customer-portal deep links: the paired cloud host, else the update cloud host,
    /// else the default site.</summary>
    public static PortalLinksDto Portal(string? pairedCloud, string? updateCloud, bool paired)
    {
        var cloud = CloudUri(pairedCloud) ?? CloudUri(updateCloud)
            ?? new Uri("https://pos-vendor.example/", UriKind.Absolute);
        string At(string path) => new Uri(cloud, path).ToString();

        return new PortalLinksDto(
            cloud.ToString(),
            At("portal/billing"),
            At("portal/billing#invoices"),
            At("portal/support"),
            At("download"),
            paired);
    }

    /// <summary>
    /// Trims whitespace and trailing slashes, then adds exactly one slash. It accepts https, or
    /// http only on loopback; anything else returns null so Portal tries the next host.
    /// </summary>
    internal static Uri? CloudUri(string? text)
        => !string.IsNullOrWhiteSpace(text)
            && Uri.TryCreate(text.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback))
                ? uri
                : null;
}
