/*
 * Registers account-area HTTP endpoints on a route group: notifications, account status, own PIN,
 * PIN sign-in, per-terminal PIN enablement, approvals and returns without a bill. Most handlers
 * resolve the caller with RequestActor.ActorAsync and pass that actor, plus the bound body or
 * query values, to an injected service whose result becomes the response. The two /auth/pin
 * handlers resolve no actor and pass only the device id from the request.
 */
namespace PriveLio.StoreHost;

using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.AspNetCore.Routing;
using PriveLio.Application.Identity;
using PriveLio.Application.Licensing;
using PriveLio.Application.Operations;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;

internal static class AccountEndpoints
{
    /// <summary>
    /// Paths are relative, so the final URLs depend on the prefix of the group passed in.
    /// </summary>
    public static void MapAccountApi(this RouteGroupBuilder api)
    {
        api.MapGet("/notifications", async (HttpContext ctx, NotificationService s, CancellationToken ct) => await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));
        api.MapPost("/notifications/read", async (HttpContext ctx, NotificationService s, MarkNotificationsReadRequest r, CancellationToken ct) => await s.MarkReadAsync(await RequestActor.ActorAsync(ctx), r, ct));
        api.MapGet("/account", async (HttpContext ctx, AccountService s, CancellationToken ct) => await s.GetAsync(await RequestActor.ActorAsync(ctx), ct));
        api.MapPost("/account/check", async (HttpContext ctx, AccountService s, CancellationToken ct) => await s.CheckNowAsync(await RequestActor.ActorAsync(ctx), ct));

        // Own PIN — set / unset the signed-in user's login PIN.
        api.MapGet("/me/pin", async (HttpContext ctx, PinService s, CancellationToken ct) => await s.StatusAsync(await RequestActor.ActorAsync(ctx), ct));
        api.MapPut("/me/pin", async (HttpContext ctx, PinService s, SetPinRequest r, CancellationToken ct) => await s.SetAsync(await RequestActor.ActorAsync(ctx), r, ct));
        api.MapDelete("/me/pin", async (HttpContext ctx, PinService s, CancellationToken ct) => await s.ClearAsync(await RequestActor.ActorAsync(ctx), ct));
        // PIN sign-in — the lockscreen's staff picker + exchange (no auth).
        api.MapGet("/auth/pin", (HttpContext ctx, PinService s, CancellationToken ct) => s.OptionsAsync(RequestActor.DeviceId(ctx), ct));
        // Unlike the other handlers, this returns the service task without awaiting it, and the
        // device id comes from the request rather than from a signed-in actor.
        api.MapPost("/auth/pin", (HttpContext ctx, PinService s, PinLoginRequest r, CancellationToken ct) => s.SignInAsync(r, RequestActor.DeviceId(ctx), ct));
        // Register a register as PIN-sign-in-enabled.
        api.MapPut("/terminals/{id:guid}/pin-sign-in", async (HttpContext ctx, PinService s, Guid id, SetPinSignInRequest r, CancellationToken ct) =>
        {
            // Whatever SetDeviceAsync yields is discarded, so the response is always an empty 204
            // once the call completes.
            await s.SetDeviceAsync(await RequestActor.ActorAsync(ctx), id, r.Enabled, ct);
            return Results.NoContent();
        });
        // action is a required query value, while permission and discountPercent are optional;
        // discountPercent is passed after the cancellation token to match the service's parameter
        // order.
        api.MapGet("/approvals/approvers", async (HttpContext ctx, ApprovalService s, string action, string? permission, decimal? discountPercent, CancellationToken ct) => await s.ApproversAsync(await RequestActor.ActorAsync(ctx), action, permission, ct, discountPercent));
        api.MapPost("/approvals", async (HttpContext ctx, ApprovalService s, CreateApprovalRequest r, CancellationToken ct) => await s.CreateAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // productId and unitId are bound from the query string as required Guids, so a missing or
        // malformed value fails binding before the service is called.
        api.MapGet("/returns/without-bill/price", async (HttpContext ctx, ReturnWithoutBillService s, Guid productId, Guid unitId, CancellationToken ct) => await s.PriceAsync(await RequestActor.ActorAsync(ctx), productId, unitId, ct));
        api.MapPost("/returns/without-bill", async (HttpContext ctx, ReturnWithoutBillService s, PostReturnWithoutBillRequest r, CancellationToken ct) => await s.PostAsync(await RequestActor.ActorAsync(ctx), r, ct));
    }
}
