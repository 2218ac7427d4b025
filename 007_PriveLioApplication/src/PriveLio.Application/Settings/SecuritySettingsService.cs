/*
 * Reads and saves the store's idle-timeout settings, both behind the store.configure permission. A
 * save first checks both minute values against the allowed choices. Inside one unit-of-work write
 * it then checks the caller's expected version, applies the values, bumps the version and records
 * an audit entry. Finally it returns a fresh read.
 */
using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

public sealed class SecuritySettingsService(IStoreDb db, UnitOfWork uow, Audit audit)
{
    public async Task<SecuritySettingsDto> GetAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        var settings = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return Of(settings);
    }

    public async Task<SecuritySettingsDto> SaveAsync(Actor actor, SaveSecuritySettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        var errors = new Dictionary<string, object>();
        var choices = string.Join(", ", SecuritySettingsDto.Choices);

        // Both fields are checked before anything is thrown, so one validation error reports every
        // bad field at once.
        if (!SecuritySettingsDto.Choices.Contains(r.IdleMinutes))
            errors["idleMinutes"] = "Choose one of " + choices + " minutes.";
        if (!SecuritySettingsDto.Choices.Contains(r.CounterIdleMinutes))
            errors["counterIdleMinutes"] = "Choose one of " + choices + " minutes.";

        if (errors.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", errors);

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            // A caller that read version 3 while the row now holds 4 gets a conflict carrying
            // expected 3 and current 4, before any value is changed.
            if (s.SecurityVersion != r.ExpectedVersion)
                throw new ConflictException("concurrency.version_mismatch",
                    "These settings were changed by someone else. Reload and try again.",
                    new Dictionary<string, object> { ["expected"] = r.ExpectedVersion, ["current"] = s.SecurityVersion });

            // Taken before the assignments below; both audit snapshots carry Version 0, so they
            // differ only in the minute values.
            var before = Of(s) with { Version = 0 };

            s.IdleMinutes = r.IdleMinutes;
            s.CounterIdleMinutes = r.CounterIdleMinutes;
            s.SecurityVersion += 1;

            audit.Record(actor, actor.TenantId, "settings.security", "store_settings", s.TenantId, before, Of(s) with { Version = 0,  });
            return true;
        }, ct);

        return await GetAsync(actor, ct);
    }

    public static SecuritySettingsDto Of(StoreSettings s) => new(s.IdleMinutes, s.CounterIdleMinutes, s.SecurityVersion);
}
