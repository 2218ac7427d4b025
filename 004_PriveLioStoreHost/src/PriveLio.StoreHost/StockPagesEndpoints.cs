/*
 * Wires the owner-page routes onto a caller-supplied route group. Each handler resolves the caller
 * through RequestActor.ActorAsync, then passes that actor, along with route and query values, to
 * one application service and returns that service's result as the response. Filter builds the
 * grid's ProductFilter from raw query strings. Missed sales are the only write in the group.
 */
using System.Security.Claims;
using PriveLio.Application;
using PriveLio.Application.Catalog;
using PriveLio.Application.Reporting;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.Domain;

namespace PriveLio.StoreHost;

/// Shared read-side calls for the owner-core pages — used both in the full web image
/// (/api/v1/*) and in the terminal image (/v1/* plus an admin-MPIN header), so the
/// browser keeps one API and no duplicate bodies.
internal static class StockPagesEndpoints
{
    /// The owner grid filter, from query strings (blank strings and no review mean: no filter).
    public static ProductFilter Filter(string kind, Guid? brandId, string category,
        bool? loose, string status, string stock, Guid? locationId, bool? review = null) =>
        new(Blank(kind), brandId, Blank(category), loose, Blank(status), Blank(stock),
            locationId, review.GetValueOrDefault() ? true : null);

    /// <summary>
    /// Null, empty and whitespace-only strings all become null, so "  " adds no filter and "cheese"
    /// passes through unchanged. In Filter, review is kept only when true; false and absent both
    /// become null.
    /// </summary>
    static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// Paths are relative to the group, so the same handlers answer under whatever prefix the
    /// caller gave the group. The actor is resolved again on every request.
    /// </summary>
    public static void MapStockPagesApi(this RouteGroupBuilder api)
    {
        api.MapGet("/products/filters", async (HttpContext ctx, CatalogService s, CancellationToken ct) =>
            await s.FilterChoicesAsync(await RequestActor.ActorAsync(ctx), ct));

        // The :guid constraint makes a non-GUID segment fall outside this route instead of
        // reaching the service.
        api.MapGet("/stock/{productId:guid}", async (HttpContext ctx, ProductPageService s, Guid productId, CancellationToken ct) =>
            await s.StockAsync(await RequestActor.ActorAsync(ctx), productId, ct));

        // An omitted page becomes 1 and an omitted pageSize becomes 50. Other values pass through
        // unchecked, so their ranges are up to HistoryAsync.
        api.MapGet("/products/{id:guid}/history", async (HttpContext ctx, ProductPageService s, Guid id, string? kind,
                DateOnly? from, DateOnly? to, int? page, int? pageSize, CancellationToken ct) =>
            await s.HistoryAsync(await RequestActor.ActorAsync(ctx), id, kind, from, to,
                page ?? 1, pageSize ?? 50, ct));

        api.MapGet("/products/{id:guid}/price-lists", async (HttpContext ctx, ProductPageService s, Guid id, CancellationToken ct) =>
            await s.PriceListsAsync(await RequestActor.ActorAsync(ctx), id, ct));

        api.MapGet("/transfers/{id:guid}", async (HttpContext ctx, TransferService s, Guid id, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));

        api.MapGet("/branch-transfers/{id:guid}", async (HttpContext ctx, BranchTransferService s, Guid id, CancellationToken ct) =>
            await s.SentOneAsync(await RequestActor.ActorAsync(ctx), id, ct));

        api.MapGet("/branch-transfers/incoming/{id:guid}", async (HttpContext ctx, BranchTransferService s, Guid id, CancellationToken ct) =>
            await s.IncomingOneAsync(await RequestActor.ActorAsync(ctx), id, ct));

        api.MapGet("/reports/low-stock", async (HttpContext ctx, StockReportService s, CancellationToken ct) =>
            await s.LowStockAsync(await RequestActor.ActorAsync(ctx), ct));

        // An omitted days becomes 30 here. Slow-moving, by contrast, passes null on and leaves the
        // default to its service.
        api.MapGet("/reports/near-expiry", async (HttpContext ctx, StockReportService s, int? days, CancellationToken ct) =>
            await s.NearExpiryAsync(await RequestActor.ActorAsync(ctx), days ?? 30, ct));

        api.MapGet("/reports/label-refresh", async (HttpContext ctx, PriveLio.Application.Catalog.LabelService s, CancellationToken ct) =>
            await s.RefreshAsync(await RequestActor.ActorAsync(ctx), ct));

        // The request body is bound from JSON into RecordMissedSaleRequest.
        api.MapPost("/missed-sales", async (HttpContext ctx, MissedSaleService s, RecordMissedSaleRequest r, CancellationToken ct) =>
            await s.RecordAsync(await RequestActor.ActorAsync(ctx), r, ct));
        api.MapGet("/reports/missed-sales", async (HttpContext ctx, MissedSaleService s, DateOnly? from, DateOnly? to, CancellationToken ct) =>
            await s.ReportAsync(await RequestActor.ActorAsync(ctx), from, to, ct));

        api.MapGet("/reports/slow-moving", async (HttpContext ctx, StockReportService s, int? days, CancellationToken ct) =>
            await s.SlowMovingAsync(await RequestActor.ActorAsync(ctx), days, ct));

        // from and to are non-nullable, so a request missing either one is rejected by parameter
        // binding before the service runs.
        api.MapGet("/reports/stock-in-out", async (HttpContext ctx, StockReportService s, DateOnly from, DateOnly to, CancellationToken ct) =>
            await s.StockInOutAsync(await RequestActor.ActorAsync(ctx), from, to, ct));

        api.MapGet("/reports/purchases-by-title", async (HttpContext ctx, StockReportService s, DateOnly from, DateOnly to, CancellationToken ct) =>
            await s.PurchasesByTitleAsync(await RequestActor.ActorAsync(ctx), from, to, ct));

        // by is optional and goes to the service as given, null included.
        api.MapGet("/reports/sales-by-cashier", async (HttpContext ctx, StockReportService s,
                DateOnly from, DateOnly to, string? by, CancellationToken ct) =>
            await s.SalesByCashierAsync(await RequestActor.ActorAsync(ctx), from, to, by, ct));

        // The discounts route is served by PriceChangesAsync. An omitted take caps the result at
        // 1000.
        api.MapGet("/reports/discounts", async (HttpContext ctx, StockReportService s,
                DateOnly from, DateOnly to, int? take, CancellationToken ct) =>
            await s.PriceChangesAsync(await RequestActor.ActorAsync(ctx), from, to, take ?? 1000, ct));
    }
}
