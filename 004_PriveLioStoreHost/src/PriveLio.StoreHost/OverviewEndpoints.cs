/*
 * Maps read-only GET routes for the operations dashboard, its nav badges, the returns history and
 * the audit log onto the given route group. Each handler first resolves the acting user from the
 * request through RequestActor.ActorAsync. It then passes that actor, plus any filter record it
 * builds, to the matching application service and returns the result as-is.
 */
using PriveLio.Application;
using PriveLio.Application.Operations;
using PriveLio.Application.Reporting;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;

namespace PriveLio.StoreHost;

/// <summary>
/// The operations home, the nav-badge summary, the returns history and the audit log.
/// These read through existing services rather than duplicating their queries.
/// </summary>
internal static class OverviewEndpoints
{
    public static void MapOverviewApi(this RouteGroupBuilder api)
    {
        api.MapGet("/dashboard", async (HttpContext ctx, DashboardService dashboard, CancellationToken ct) =>
            await dashboard.GetAsync(await RequestActor.ActorAsync(ctx), ct));

        api.MapGet("/dashboard/badges", async (HttpContext ctx, DashboardService dashboard, CancellationToken ct) =>
            await dashboard.BadgesAsync(await RequestActor.ActorAsync(ctx), ct));

        // Query-string values bind by parameter name, and a missing page or pageSize falls back to
        // 1 and 50, so /returns?q=x asks for page 1 of 50 rows.
        api.MapGet("/returns", async (HttpContext ctx, ReturnService returns, DateOnly? from, DateOnly? to,
            string? q, Guid? saleId, int? page, int? pageSize, CancellationToken ct) =>
            await returns.ListAsync(await RequestActor.ActorAsync(ctx),
                new ReturnListQuery(from, to, q, saleId, page ?? 1, pageSize ?? 50), ct));

        api.MapGet("/audit", async (HttpContext ctx, AuditLogService audit, string? action, DateOnly? from,
            DateOnly? to, Guid? staffId, string? entityType, int? page, int? pageSize, CancellationToken ct) =>
            await audit.ListAsync(await RequestActor.ActorAsync(ctx),
                new AuditQuery(action, from, to, staffId, entityType, page ?? 1, pageSize ?? 50), ct));

        // The cast fixes the lambda's inferred return type as IReadOnlyList<AuditActionDto>.
        api.MapGet("/audit/actions", async (HttpContext ctx, AuditLogService audit, CancellationToken ct) =>
            (IReadOnlyList<AuditActionDto>)await audit.ActionsAsync(await RequestActor.ActorAsync(ctx), ct));
    }
}
