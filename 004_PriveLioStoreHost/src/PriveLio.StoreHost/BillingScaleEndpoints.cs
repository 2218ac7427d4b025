using PriveLio.Application.Scales;
using PriveLio.Contracts.V1;

namespace PriveLio.StoreHost;

/// <summary>Billing scales: the brand catalog (read-only), maintaining scales on the shop's own LAN (the attendant's settings screen), and the audited collection outbox — which is also what runs unattended: a worker claims due scales, pulls each one's sales and retries offline packets on a cadence a person never presses (Docs/Docs/Plans/BillingScales-Autonomy.md). No route ever points a cashier's scale at a URL: the outbound address comes from the database, never the request.</summary>
internal static class BillingScaleEndpoints
{
    public static void MapBillingScaleApi(this RouteGroupBuilder api)
    {
        // The brand catalog.
        api.MapGet("/billing-scales/models",
            async (HttpContext ctx, BillingScaleService s, CancellationToken ct) => await s.ModelsAsync(await RequestActor.ActorAsync(ctx), ct));

        // Maintained scales on this store's own LAN (industrial PCs and display units).
        api.MapGet("/billing-scales",
            async (HttpContext ctx, BillingScaleService s, CancellationToken ct) => await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));
        api.MapPost("/billing-scales",
            async (HttpContext ctx, BillingScaleService s, SaveBillingScaleRequest r, CancellationToken ct) => await s.AddAsync(await RequestActor.ActorAsync(ctx), r, ct));
        api.MapGet("/billing-scales/{id:guid}",
            async (HttpContext ctx, BillingScaleService s, Guid id, CancellationToken ct) => await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));
        api.MapPut("/billing-scales/{id:guid}",
            async (HttpContext ctx, BillingScaleService s, Guid id, SaveBillingScaleRequest r, CancellationToken ct) => await s.UpdateAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        api.MapGet("/billing-scales/com-ports",
            async (HttpContext ctx, BillingScaleService s, CancellationToken ct) => await s.PortsAsync(await RequestActor.ActorAsync(ctx), ct));
        api.MapGet("/billing-scales/find",
            async (HttpContext ctx, BillingScaleService s, string host, CancellationToken ct) => await s.FindOnNetworkAsync(await RequestActor.ActorAsync(ctx), host, ct));

        // What a scale can do.
        foreach (var action in new[] { "test", "send-items", "clear-items", "send-keys", "set-clock", "collect" })
        {
            api.MapPost("/billing-scales/{id:guid}/" + action,
                async (HttpContext ctx, BillingScaleService s, Guid id, CancellationToken ct) => await s.ActAsync(await RequestActor.ActorAsync(ctx), id, action, ct));
        }
        api.MapPost("/billing-scales/{id:guid}/read-one",
            async (HttpContext ctx, BillingScaleService s, Guid id, CancellationToken ct) => await s.ReadOneAsync(await RequestActor.ActorAsync(ctx), id, ct));
        api.MapGet("/billing-scales/{id:guid}/items",
            async (HttpContext ctx, BillingScaleService s, Guid id, string? q, CancellationToken ct) => await s.ItemsAsync(await RequestActor.ActorAsync(ctx), id, q, ct));
        // The FKEYs presets screen: read, save one, or fill the sheet.
        api.MapGet("/billing-scales/{id:guid}/keys",
            async (HttpContext ctx, BillingScaleService s, Guid id, CancellationToken ct) => await s.KeysAsync(await RequestActor.ActorAsync(ctx), id, ct));
        api.MapPut("/billing-scales/{id:guid}/keys",
            async (HttpContext ctx, BillingScaleService s, Guid id, SaveBillingScaleKeysRequest r, CancellationToken ct) => await s.SaveKeysAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        api.MapPost("/billing-scales/{id:guid}/keys/fill",
            async (HttpContext ctx, BillingScaleService s, Guid id, FillBillingScaleKeysRequest r, CancellationToken ct) => await s.FillKeysAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        api.MapPost("/billing-scales/{id:guid}/simulator/sale",
            async (HttpContext ctx, BillingScaleService s, Guid id, SimulatorSaleRequest r, CancellationToken ct) => await s.SimulatorSaleAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // The outbox: listing, retrying, correcting and marking a record processed.
        api.MapGet("/billing-scales/records",
            async (HttpContext ctx, BillingScaleService s, Guid? scaleId, string? filter, int? page, int? pageSize, CancellationToken ct) =>
                await s.RecordsAsync(await RequestActor.ActorAsync(ctx), scaleId, filter, page ?? 1, pageSize ?? 50, ct));
        api.MapPost("/billing-scales/records/{id:guid}/map",
            async (HttpContext ctx, BillingScaleService s, Guid id, MapBillingScaleRecordRequest r, CancellationToken ct) =>
                await s.MapAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        api.MapPost("/billing-scales/records/{id:guid}/retry",
            async (HttpContext ctx, BillingScaleService s, Guid id, CancellationToken ct) =>
                await s.RetryAsync(await RequestActor.ActorAsync(ctx), id, ct));
        api.MapPost("/billing-scales/records/{id:guid}/dismiss",
            async (HttpContext ctx, BillingScaleService s, Guid id, DismissBillingScaleRecordRequest r, CancellationToken ct) =>
                await s.DismissAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        api.MapPost("/billing-scales/{id:guid}/records/dismiss-all",
            async (HttpContext ctx, BillingScaleService s, Guid id, DismissBillingScaleRecordRequest r, CancellationToken ct) =>
                await s.DismissAllAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
    }
}
