/*
 * Maps the routes that finish a restore. GET and POST /restore/finish read and apply the outcome
 * through RestoreFinishService, while recovering records and marking a recovered item handled go
 * through RecoveryService. Each handler resolves the actor from the request first.
 */
using PriveLio.Application.Restore;
using PriveLio.Contracts.V1;

namespace PriveLio.StoreHost;

/// <summary>
/// Endpoints for finishing a restore: the bill-number decision and
/// the recovery of records finished after the restored copy was taken.
/// </summary>
internal static class RestoreFinishEndpoints
{
    public static void MapRestoreFinishApi(this RouteGroupBuilder api)
    {
        api.MapGet("/restore/finish",
            async (HttpContext ctx, RestoreFinishService s, CancellationToken ct) =>
                await s.StatusAsync(await RequestActor.ActorAsync(ctx), ct));

        api.MapPost("/restore/finish",
            async (HttpContext ctx, RestoreFinishService s, FinishRestoreRequest r, CancellationToken ct) =>
                await s.FinishAsync(await RequestActor.ActorAsync(ctx), r, ct));

        api.MapPost("/restore/recover",
            async (HttpContext ctx, RecoveryService s, RecoverFromCloudRequest r, CancellationToken ct) =>
                await s.RecoverAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // The recovered item's id comes from the route. There is no request body.
        api.MapPost("/restore/recover/items/{id:guid}/handled",
            async (HttpContext ctx, RecoveryService s, Guid id, CancellationToken ct) =>
                await s.MarkHandledAsync(await RequestActor.ActorAsync(ctx), id, ct));
    }
}
