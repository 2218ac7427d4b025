/*
 * Maps HTTP routes on a route group to application service calls for accounting reports, customer
 * contract prices, role settings, money accounts, password changes and security settings. Each
 * handler first resolves the calling actor with RequestActor.ActorAsync. It then passes that
 * actor, with any route values, query values, bound request body and the cancellation token, to a
 * single service method and returns the result as the response. The handlers keep no state and add
 * no checks beyond the route constraints.
 */
using Microsoft.AspNetCore.Routing;
using PriveLio.Application;
using PriveLio.Application.Catalog;
using PriveLio.Application.Identity;
using PriveLio.Application.Reporting;
using PriveLio.Application.Settings;
using PriveLio.Contracts.V1;

namespace PriveLio.StoreHost;

// The chart of accounts, account ledgers, the balance sheet, customer contract prices,
// role limits and grants, money accounts, password changes and security settings.
internal static class AccountsEndpoints
{
    /// <summary>
    /// Extension on a RouteGroupBuilder, so each path below is relative to the group's prefix and
    /// inherits whatever filters or metadata that group carries.
    /// </summary>
    public static void MapAccountsApi(this RouteGroupBuilder api)
    {
        // A missing asOf query value is passed on as null, so the service decides which date that
        // means.
        api.MapGet("/accounting/accounts", async (HttpContext ctx, AccountsService s, DateOnly? asOf, CancellationToken ct) =>
            await s.AccountsAsync(await RequestActor.ActorAsync(ctx), asOf, ct));
        // When page or pageSize is omitted, it defaults to 1 or 100; for example, ?page=3 alone
        // asks for page 3 of 100 rows. Nothing here range-checks either value, so zero or negative
        // numbers reach the service unchanged.
        api.MapGet("/accounting/accounts/{code}/ledger", async (HttpContext ctx, AccountsService s, string code, DateOnly? from, DateOnly? to, int? page, int? pageSize, CancellationToken ct) =>
            await s.LedgerAsync(await RequestActor.ActorAsync(ctx), code, from, to, page ?? 1, pageSize ?? 100, ct));
        api.MapGet("/accounting/balance-sheet", async (HttpContext ctx, AccountsService s, DateOnly? asOf, CancellationToken ct) =>
            await s.BalanceSheetAsync(await RequestActor.ActorAsync(ctx), asOf, ct));
        // The guid constraint means a non-GUID id segment never matches this route, so such
        // requests never reach the handler.
        api.MapGet("/customers/{id:guid}/contract-prices", async (HttpContext ctx, ContractPriceService s, Guid id, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // The request body is bound from JSON into SaveContractPricesRequest, and the id route
        // value is passed alongside it.
        api.MapPut("/customers/{id:guid}/contract-prices", async (HttpContext ctx, ContractPriceService s, Guid id, SaveContractPricesRequest r, CancellationToken ct) =>
            await s.SaveAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        api.MapGet("/roles", async (HttpContext ctx, RoleService s, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));
        // The role segment has no constraint and is passed to the service as the raw string.
        api.MapPut("/roles/{role}/discount-limit", async (HttpContext ctx, DiscountLimitService s, string role, SaveRoleDiscountLimitRequest r, CancellationToken ct) =>
            await s.SaveAsync(await RequestActor.ActorAsync(ctx), role, r, ct));
        api.MapPut("/roles/{role}/owner-cash", async (HttpContext ctx, RoleGrantService s, string role, SaveRoleOwnerCashRequest r, CancellationToken ct) =>
            await s.SaveOwnerCashAsync(await RequestActor.ActorAsync(ctx), role, r, ct));
        api.MapPut("/roles/{role}/wholesale", async (HttpContext ctx, RoleGrantService s, string role, SaveRoleWholesaleRequest r, CancellationToken ct) =>
            await s.SaveWholesaleAsync(await RequestActor.ActorAsync(ctx), role, r, ct));

        // Cash book — in-store money registers.
        api.MapGet("/money-accounts", async (HttpContext ctx, MoneyAccountService s, CancellationToken ct) =>
            await s.ActiveAsync(await RequestActor.ActorAsync(ctx), ct));
        // This settings route calls ListAsync, while the plain money-accounts route above calls
        // ActiveAsync on the same service.
        api.MapGet("/settings/money-accounts", async (HttpContext ctx, MoneyAccountService s, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));
        api.MapPost("/settings/money-accounts", async (HttpContext ctx, MoneyAccountService s, AddMoneyAccountRequest r, CancellationToken ct) =>
            await s.AddAsync(await RequestActor.ActorAsync(ctx), r, ct));
        api.MapPost("/settings/money-accounts/{id:guid}/opening-balance", async (HttpContext ctx, MoneyAccountService s, Guid id, PostMoneyOpeningRequest r, CancellationToken ct) =>
            await s.PostOpeningAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        api.MapPut("/settings/money-accounts/{id:guid}", async (HttpContext ctx, MoneyAccountService s, Guid id, UpdateMoneyAccountRequest r, CancellationToken ct) =>
            await s.UpdateAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // Besides the actor, the handler also passes the raw bearer token taken from the current
        // request.
        api.MapPost("/me/password", async (HttpContext ctx, ProfileService s, ChangeMyPasswordRequest r, CancellationToken ct) =>
            await s.ChangePasswordAsync(await RequestActor.ActorAsync(ctx), RequestActor.BearerToken(ctx), r, ct));
        api.MapGet("/settings/security", async (HttpContext ctx, SecuritySettingsService s, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), ct));
        api.MapPut("/settings/security", async (HttpContext ctx, SecuritySettingsService s, SaveSecuritySettingsRequest r, CancellationToken ct) =>
            await s.SaveAsync(await RequestActor.ActorAsync(ctx), r, ct));
    }
}
