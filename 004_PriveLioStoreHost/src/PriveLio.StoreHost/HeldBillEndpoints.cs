/*
 * Maps the held-bill routes and the shop's held-bill settings onto the route group. Each handler
 * awaits the request's actor from RequestActor before calling ShopSettingsService or
 * HeldBillService, and returns the service result unchanged.
 */
using PriveLio.Application;
using PriveLio.Application.Settings;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using Microsoft.AspNetCore.Http.Metadata;

namespace PriveLio.StoreHost;

internal static class HeldBillEndpoints
{
    public static void MapHeldBillApi(this RouteGroupBuilder api)
    {
        api.MapGet("/settings/held-bills",
            async (HttpContext ctx, ShopSettingsService s, CancellationToken ct) =>
                await s.HeldBillsAsync(await RequestActor.ActorAsync(ctx), ct));

        api.MapPut("/settings/held-bills",
            async (HttpContext ctx, ShopSettingsService s, SaveHeldBillSettingsRequest r, CancellationToken ct) =>
                await s.SaveHeldBillsAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // counterId is a non-nullable Guid query value, so a request without a parsable counterId
        // fails binding before the service is called.
        api.MapGet("/held-bills",
            async (HttpContext ctx, HeldBillService s, Guid counterId, CancellationToken ct) =>
                await s.ListAsync(await RequestActor.ActorAsync(ctx), counterId, ct));

        api.MapPost("/held-bills",
            async (HttpContext ctx, HeldBillService s, HoldBillRequest r, CancellationToken ct) =>
                await s.HoldAsync(await RequestActor.ActorAsync(ctx), r, ct));

        api.MapGet("/held-bills/{id:guid}",
            async (HttpContext ctx, HeldBillService s, Guid id, CancellationToken ct) =>
                await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));

        // Claim and release bind the same ClaimHeldBillRequest body type and differ only in the
        // service method they call.
        api.MapPost("/held-bills/{id:guid}/claim",
            async (HttpContext ctx, HeldBillService s, Guid id, ClaimHeldBillRequest r, CancellationToken ct) =>
                await s.ClaimAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        api.MapPost("/held-bills/{id:guid}/release",
            async (HttpContext ctx, HeldBillService s, Guid id, ClaimHeldBillRequest r, CancellationToken ct) =>
                await s.ReleaseAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // Discard takes its own request body, while the expiry worker discards through
        // HeldBillService.ExpireAsync instead of this route.
        api.MapPost("/held-bills/{id:guid}/discard",
            async (HttpContext ctx, HeldBillService s, Guid id, DiscardHeldBillRequest r, CancellationToken ct) =>
                await s.DiscardAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // Moving needs the bill id from the route plus a MoveHeldBillRequest body.
        api.MapPost("/held-bills/{id:guid}/move",
            async (HttpContext ctx, HeldBillService s, Guid id, MoveHeldBillRequest r, CancellationToken ct) =>
                await s.MoveAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // Both date bounds are optional and reach the service as null when omitted.
        api.MapGet("/reports/held-bills-discarded",
            async (HttpContext ctx, HeldBillService s, DateOnly? from, DateOnly? to, CancellationToken ct) =>
                await s.DiscardedAsync(await RequestActor.ActorAsync(ctx), from, to, ct));
    }
}
