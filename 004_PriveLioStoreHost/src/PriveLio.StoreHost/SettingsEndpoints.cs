/*
 * Maps settings routes as one service call each, with the actor resolved through
 * RequestActor.ActorAsync. Most sections are a GET and PUT pair on the same path. The
 * expired-password route is the exception: it resolves no actor and passes only
 * RequestActor.DeviceId with the request body. It also returns AuthService's task directly rather
 * than awaiting it.
 */
using PriveLio.Application.Identity;
using PriveLio.Application.Operations;
using PriveLio.Application.Settings;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Infrastructure.Backups;

namespace PriveLio.StoreHost;

/// <summary>
/// Endpoints for sign-in policy, PC access, password, backups,
/// cloud sync settings, shop-own display settings, the settings history
/// and settings inheritance. Every route needs an authenticated staff
/// session; writes are manager-gated inside the services (SCOPE §§10.6,
/// 13; STORE_HOST_API.md).
/// </summary>
internal static class SettingsEndpoints
{
    /// <summary>
    /// Settings history takes optional section, page and pageSize query values; page defaults to 1
    /// and pageSize to 50 when absent. Keep-own binds the section name from the route as a plain
    /// string, with no check in the handler.
    /// </summary>
    public static void MapSettingsApi(this RouteGroupBuilder api)
    {
        // --- Sign-in policy (SCOPE §10.6; SIGN_IN_SETTINGS.md)
        api.MapGet("/settings/sign-in",
            async (HttpContext ctx, SignInPolicyService s, CancellationToken ct) =>
                await s.GetAsync(await RequestActor.ActorAsync(ctx), ct));

        // Saving the sign-in policy is a PUT on the same path the GET reads.
        api.MapPut("/settings/sign-in",
            async (HttpContext ctx, SignInPolicyService s, SaveSignInPolicyRequest r, CancellationToken ct) =>
                await s.SaveAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // --- Password (SCOPE §13.2; PASSWORD_POLICY.md)
        api.MapPost("/auth/password/expired",
            (HttpContext ctx, AuthService s, ChangeExpiredPasswordRequest r, CancellationToken ct) =>
                s.ChangeExpiredPasswordAsync(r, RequestActor.DeviceId(ctx), ct));

        // --- PC access (SCOPE §10.6; PC_ACCESS.md)
        api.MapGet("/settings/pc-access",
            async (HttpContext ctx, PcAccessService s, CancellationToken ct) =>
                await s.GetAsync(await RequestActor.ActorAsync(ctx), ct));

        // This route covers store-wide PC access; per-person rules use the same PcAccessService
        // under /staff/{id}/pc-rules.
        api.MapPut("/settings/pc-access",
            async (HttpContext ctx, PcAccessService s, SavePcAccessRequest r, CancellationToken ct) =>
                await s.SaveAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // --- Backups (SCOPE §10.6; STORE_HOST_OFFLINE_SYNC.md)
        api.MapGet("/settings/backups",
            async (HttpContext ctx, BackupService s, CancellationToken ct) =>
                await s.SettingsAsync(await RequestActor.ActorAsync(ctx), ct));

        // BackupService here is the same service BackupWorker calls for its scheduled passes.
        api.MapPut("/settings/backups",
            async (HttpContext ctx, BackupService s, SaveBackupSettingsRequest r, CancellationToken ct) =>
                await s.SaveSettingsAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // --- Cloud sync settings (SCOPE §12; STORE_HOST_OFFLINE_SYNC.md
        //     Pairing & sync settings)
        api.MapGet("/settings/sync",
            async (HttpContext ctx, CloudSyncService s, CancellationToken ct) =>
                await s.SyncSettingsAsync(await RequestActor.ActorAsync(ctx), ct));

        // CloudSyncService also serves unpairing and dead-letter retry below, as well as resend
        // start and stop.
        api.MapPut("/settings/sync",
            async (HttpContext ctx, CloudSyncService s, SaveSyncSettingsRequest r, CancellationToken ct) =>
                await s.SaveSyncSettingsAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // Unpair from Cloud (SCOPE §12.1)
        api.MapPost("/cloud/unpair",
            async (HttpContext ctx, CloudSyncService s, UnpairCloudRequest r, CancellationToken ct) =>
                await s.UnpairAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // Dead-letter retry (STORE_HOST_OFFLINE_SYNC.md)
        api.MapPost("/cloud/events/retry",
            async (HttpContext ctx, CloudSyncService s, RetryDeadLettersRequest r, CancellationToken ct) =>
                await s.RetryDeadLettersAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // --- Shop-own display settings (LAYOUT_POINTERS.md)
        api.MapGet("/settings/display",
            async (HttpContext ctx, DisplaySettingsService s, CancellationToken ct) =>
                await s.GetAsync(await RequestActor.ActorAsync(ctx), ct));

        // Saves shop-own display settings through DisplaySettingsService, the counterpart of the
        // GET on the same path.
        api.MapPut("/settings/display",
            async (HttpContext ctx, DisplaySettingsService s, SaveDisplaySettingsRequest r, CancellationToken ct) =>
                await s.SaveAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // --- Settings history (SCOPE §10.5; STORE_HOST_API.md)
        api.MapGet("/settings/history",
            async (HttpContext ctx, SettingsHistoryService s, string? section, int? page, int? pageSize, CancellationToken ct) =>
                await s.ListAsync(await RequestActor.ActorAsync(ctx), section,
                    page ?? 1, pageSize ?? 50, ct));

        // --- Settings Inheritance (SCOPE §10.7; SETTINGS_INHERITANCE.md)
        api.MapGet("/settings/inheritance",
            async (HttpContext ctx, SettingsInheritanceService s, CancellationToken ct) =>
                await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));

        // Keep-own for a section on this Store Host
        api.MapPost("/settings/inheritance/{section}/own",
            async (HttpContext ctx, SettingsInheritanceService s, string section, CancellationToken ct) =>
                await s.KeepOwnAsync(await RequestActor.ActorAsync(ctx), section, ct));
    }
}
