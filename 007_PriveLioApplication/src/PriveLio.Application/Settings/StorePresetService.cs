using PriveLio.Application.Posting;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Store;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Settings;

/// The store-wide presets — Home screen settings spec Refinements 1–3 (v2.3).
///
/// Presets only *seed*: Applying copies the preset's values into the store's
/// own settings ("no upgrade or reseed touches an existing store's settings").
/// <see cref="SaveAsync"/> therefore writes the two display toggles — which
/// presets otherwise render from, at read time — and nothing else; areas and
/// adaptations are applied separately through the settings services and the
/// onboarding Finish, each owned by its Settings screen. The write runs through
/// the UnitOfWork and an optimistic version guard, exactly as every other
/// settings save does, and lands an audit event with both sides of the toggle.
public sealed class StorePresetService(IStoreDb db, UnitOfWork uow, Audit audit)
{
    /// The presets the Settings picker and the Setup Wizard offer.
    public static IReadOnlyList<StorePresetChoiceDto> Choices() =>
        StorePresets.All.Select(p => new StorePresetChoiceDto(p.Code, p.Name, p.Summary)).ToList();

    /// What the Preset screen and the Home screen's preset area render from.
    public async Task<StorePresetDto> GetAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        return Of(await db.StoreSettings.AsNoTracking().SingleAsync(ct));
    }

    /// Saves the preset's two settings screen values: which flavour is in force,
    /// and whether the Home screen shows every area. Persists
    /// Preset/ShowAllFeatures only — areas apply through the settings services,
    /// so this never half-applies a preset.
    public async Task<StorePresetDto> SaveAsync(Actor actor, SaveStorePresetRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        if (!StorePresets.IsKnown(r.Code))
        {
            throw new Domain.Common.DomainException("validation.failed", "Please correct the highlighted fields.", new Dictionary<string, object>
            {
                ["code"] = "Choose one of " + string.Join(", ", StorePresets.All.Select(p => p.Name)) + ".",
            });
        }

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            if (s.PresetVersion != r.ExpectedVersion)
            {
                throw new Domain.Common.ConflictException("concurrency.version_mismatch", "These settings were changed by someone else. Reload and try again.", new Dictionary<string, object>
                {
                    ["expected"] = r.ExpectedVersion,
                    ["current"] = s.PresetVersion,
                });
            }

            var before = new { s.Preset, s.ShowAllFeatures };
            s.Preset = r.Code;
            s.ShowAllFeatures = r.ShowAllFeatures;
            s.PresetVersion++;
            audit.Record(actor, actor.TenantId, "settings.preset", "store_settings", s.TenantId, before, new { s.Preset, s.ShowAllFeatures });
            return true;
        }, ct);

        return await GetAsync(actor, ct);
    }

    /// The stored row as the screen renders it. With every feature shown, the
    /// Home screen lists every area; otherwise the preset's own areas.
    public static StorePresetDto Of(StoreSettings s)
    {
        var preset = StorePresets.For(s.Preset);
        return new StorePresetDto(
            preset.Code,
            preset.Name,
            preset.Summary,
            preset.NewItemsSoldLoose,
            preset.Categories,
            s.ShowAllFeatures ? StorePresets.AllAreas : preset.Areas,
            s.ShowAllFeatures,
            s.PresetVersion,
            StorePresets.AllAreas,
            Choices());
    }
}
