/*
 * Maps the gateway settlement, reconciliation and notice routes onto the given route group. Each
 * handler first awaits the request's actor from RequestActor. It then passes that actor, with the
 * bound query, route or body values, to the matching service method and returns that method's
 * result.
 */
using PriveLio.Application;
using PriveLio.Application.Payments;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;
using Microsoft.AspNetCore.Http.Metadata;

namespace PriveLio.StoreHost;

internal static class GatewaySettlementEndpoints
{
    public static void MapGatewaySettlementApi(this RouteGroupBuilder api)
    {
        // An omitted through date reaches the service as null.
        api.MapGet("/gateway-settlements/simulator-report",
            async (HttpContext ctx, GatewaySettlementService s, DateOnly? through, CancellationToken ct) =>
                await s.SimulatorReportAsync(await RequestActor.ActorAsync(ctx), through, ct));

        api.MapGet("/gateway-reconciliation",
            async (HttpContext ctx, GatewaySettlementService s, CancellationToken ct) =>
                await s.ReconciliationAsync(await RequestActor.ActorAsync(ctx), ct));

        // take defaults to 100 when omitted.
        api.MapGet("/gateway-notices",
            async (HttpContext ctx, GatewayNoticeService s, string? status, int? take, CancellationToken ct) =>
                await s.ListAsync(await RequestActor.ActorAsync(ctx), status, take ?? 100, ct));

        // Omitted query values default here: provider stays null, differences false, page 1,
        // pageSize 50.
        api.MapGet("/gateway-settlements",
            async (HttpContext ctx, GatewaySettlementService s, string? provider, bool? differences,
                   int? page, int? pageSize, CancellationToken ct) =>
                await s.ListAsync(await RequestActor.ActorAsync(ctx), provider, differences ?? false,
                    page ?? 1, pageSize ?? 50, ct));

        // The guid constraint keeps non-GUID segments such as simulator-report from matching this
        // route.
        api.MapGet("/gateway-settlements/{id:guid}",
            async (HttpContext ctx, GatewaySettlementService s, Guid id, CancellationToken ct) =>
                await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));

        // Parse and preview both hand the request body to the service, and neither answers with
        // 201 Created as the POST below does.
        api.MapPost("/gateway-settlements/parse",
            async (HttpContext ctx, GatewaySettlementService s, ParseGatewaySettlementCsvRequest r,
                   CancellationToken ct) =>
                await s.ParseAsync(await RequestActor.ActorAsync(ctx), r, ct));

        api.MapPost("/gateway-settlements/preview",
            async (HttpContext ctx, GatewaySettlementService s, GatewaySettlementRequest r, CancellationToken ct) =>
                await s.PreviewAsync(await RequestActor.ActorAsync(ctx), r, ct));

        api.MapPost("/gateway-settlements", async (HttpContext ctx, GatewaySettlementService s,
            GatewaySettlementRequest r, CancellationToken ct) =>
        {
            var created = await s.PostAsync(await RequestActor.ActorAsync(ctx), r, ct);
            // Responds 201 Created with the created settlement as body and a Location of
            // /api/v1/gateway-settlements/{Id}.
            return Results.Created($"/api/v1/gateway-settlements/{created.Id}", created);
        });

        // A reversal needs both the settlement id from the route and a reversal request body.
        api.MapPost("/gateway-settlements/{id:guid}/reverse",
            async (HttpContext ctx, GatewaySettlementService s, Guid id, ReverseGatewaySettlementRequest r,
                   CancellationToken ct) =>
                await s.ReverseAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // Although it sits under the settings path, this route sends a test gateway notice through
        // PaymentGatewaySettingsService.
        api.MapPost("/settings/payment-gateways/notices",
            async (HttpContext ctx, PaymentGatewaySettingsService s, SimulateGatewayNoticeRequest r,
                   CancellationToken ct) =>
                await s.SendTestNoticeAsync(await RequestActor.ActorAsync(ctx), r, ct));
    }
}
