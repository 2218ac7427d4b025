using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

/// <summary>
/// Customer display (design §24.C3): where Urdu product names show — till, everywhere, or off.
/// </summary>
public sealed class DisplaySettingsService
{
    private readonly IStoreDb db;
    private readonly UnitOfWork uow;
    private readonly Audit audit;

    /// <summary>Build the display settings service.</summary>
    public DisplaySettingsService(IStoreDb db, UnitOfWork uow, Audit audit)
    {
        this.db = db;
        this.uow = uow;
        this.audit = audit;
    }

    /// <summary>The display choice this tenant has saved.</summary>
    public async Task<DisplaySettingsDto> GetAsync(Actor actor, CancellationToken ct)
    {
        actor.Require(Permissions.StoreConfigure);
        return Of(await this.db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    /// <summary>
    /// Save where Urdu product names show — till, everywhere or off — audited and ETag-concurrent.
    /// </summary>
    public async Task<DisplaySettingsDto> SaveAsync(Actor actor, SaveDisplaySettingsRequest r, CancellationToken ct)
    {
        actor.Require(Permissions.StoreConfigure);
        var urdu = (r.UrduNames ?? string.Empty).Trim().ToLowerInvariant();
        if (!UrduNameDisplay.All.Contains(urdu))
            throw new DomainException("validation.failed", "Please correct the highlighted fields.",
                new Dictionary<string, object> { ["urduNames"] = "Use till, everywhere or off." });
        await this.uow.WriteAsync(async () =>
        {
            var s = await this.db.StoreSettings.SingleAsync(ct);
            ProductSettingsService.Expect(s.DisplayVersion, r.ExpectedVersion);
            var before = Of(s) with { Version = 0 };
            s.UrduNamesOnScreens = urdu;
            s.DisplayVersion++;
            this.audit.Record(actor, actor.TenantId, "settings.display", "store_settings",
                s.TenantId, before, Of(s) with { Version = 0 });
            return true;
        }, ct);
        return await this.GetAsync(actor, ct);
    }

    /// <summary>A row's display settings, as the wire shape.</summary>
    public static DisplaySettingsDto Of(StoreSettings s) => new(
        UrduNameDisplay.All.Contains(s.UrduNamesOnScreens) ? s.UrduNamesOnScreens : "till",
        s.DisplayVersion);
}
