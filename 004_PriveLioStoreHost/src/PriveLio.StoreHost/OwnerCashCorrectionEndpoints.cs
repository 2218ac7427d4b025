/*
 * Maps owner cash posting and the correction routes. Each route makes a single service call with
 * the actor resolved from the request. Owner cash is posted through CashMovementService but voided
 * through DocumentVoidService, which also moves a purchase to another supplier. Supplier returns
 * are voided by SupplierReturnService.
 */
using PriveLio.Application.Operations;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;

namespace PriveLio.StoreHost;

/// <summary>
/// Endpoints for owner cash and corrections: voiding owner cash and
/// supplier returns, correcting opening stock, and moving a purchase to its
/// real supplier.
/// </summary>
internal static class OwnerCashCorrectionEndpoints
{
    public static void MapOwnerCashCorrectionApi(this RouteGroupBuilder api)
    {
        api.MapPost("/owner-cash",
            async (HttpContext ctx, CashMovementService s, PostOwnerCashRequest r, CancellationToken ct) =>
                await s.OwnerCashAsync(await RequestActor.ActorAsync(ctx), r, ct));

        api.MapPost("/owner-cash/{id:guid}/void",
            async (HttpContext ctx, DocumentVoidService s, Guid id, VoidDocumentRequest r, CancellationToken ct) =>
                await s.VoidOwnerCashAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // A read route: it returns CorrectableAsync's result for the adjustment id from the path.
        api.MapGet("/stock/adjustments/{id:guid}/correctable",
            async (HttpContext ctx, StockAdjustmentService s, Guid id, CancellationToken ct) =>
                await s.CorrectableAsync(await RequestActor.ActorAsync(ctx), id, ct));

        api.MapPost("/supplier-returns/{id:guid}/void",
            async (HttpContext ctx, SupplierReturnService s, Guid id, VoidDocumentRequest r, CancellationToken ct) =>
                await s.VoidAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // The target supplier travels in the ChangePurchaseSupplierRequest body; the purchase id
        // comes from the route.
        api.MapPost("/purchases/{id:guid}/change-supplier",
            async (HttpContext ctx, DocumentVoidService s, Guid id, ChangePurchaseSupplierRequest r, CancellationToken ct) =>
                await s.ChangeSupplierAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
    }
}
