using PriveLio.Application.Identity;
using PriveLio.Application.Sync;
using PriveLio.Contracts.V1;
using PriveLio.Infrastructure.Backups;

namespace PriveLio.StoreHost;

/// <summary>
/// Endpoints for cloud backup (query/download/retry), ON_HOLD
/// resend, and per-person PC rules. STORE_HOST_API.md. Every route
/// needs an authenticated staff session; writes are manager-gated
/// inside the services.
/// </summary>
internal static class CloudBackupResendEndpoints
{
    public static void MapCloudBackupResendApi(this RouteGroupBuilder api)
    {
        // --- Per-person PC rules (SCOPE §10.6; PC_ACCESS_REFINEMENT)
        api.MapGet("/staff/{id:guid}/pc-rules",
            async (HttpContext ctx, PcAccessService s, Guid id, CancellationToken ct) =>
                await s.PersonAsync(await RequestActor.ActorAsync(ctx), id, ct));

        api.MapPut("/staff/{id:guid}/pc-rules",
            async (HttpContext ctx, PcAccessService s, Guid id, SavePersonPcRulesRequest r, CancellationToken ct) =>
                await s.SavePersonAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // --- ON_HOLD resend (SCOPE §12.2; SYNC_MODEL.md "On Hold Resend")
        api.MapPost("/cloud/resend",
            async (HttpContext ctx, CloudSyncService s, CancellationToken ct) =>
                await s.StartResendAsync(await RequestActor.ActorAsync(ctx), ct));

        api.MapPost("/cloud/resend/stop",
            async (HttpContext ctx, CloudSyncService s, CancellationToken ct) =>
                await s.StopResendAsync(await RequestActor.ActorAsync(ctx), ct));

        // --- Cloud backup (SCOPE §10.6; CLOUD_BACKUP)
        api.MapGet("/backups/cloud",
            async (HttpContext ctx, CloudBackupService s, CancellationToken ct) =>
                await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));

        api.MapPost("/backups/cloud/{id:guid}/download",
            async (HttpContext ctx, CloudBackupService s, Guid id, CancellationToken ct) =>
                await s.DownloadAsync(await RequestActor.ActorAsync(ctx), id, ct));

        api.MapPost("/backups/cloud/retry",
            async (HttpContext ctx, CloudBackupService s, CancellationToken ct) =>
                await s.RetryAsync(await RequestActor.ActorAsync(ctx), ct));
    }
}
