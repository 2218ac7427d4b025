/*
 * Registers the store server's HTTP API on one "/api/v1" route group, pairing each route with an
 * application or infrastructure service taken from dependency injection. Most handlers resolve the
 * caller with RequestActor.ActorAsync and pass that actor, along with the bound route, query and
 * body values, to one service method whose result becomes the response. Some routes do without an
 * actor: health, setup status, login, till enrolment, the till update and certificate routes, and
 * setup and join, which are gated by RequestActor.IsLocal instead. The restore routes resolve
 * their actor through RestoreActorAsync. Paging and size values the caller leaves out are
 * defaulted here before the service sees them. At the end, the same group is handed to other
 * endpoint classes so their routes share the prefix.
 */
using System.Reflection;
using PriveLio.Application;
using PriveLio.Application.Catalog;
using PriveLio.Application.Identity;
using PriveLio.Application.Licensing;
using PriveLio.Application.Parties;
using PriveLio.Application.Sync;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using Microsoft.AspNetCore.Connections.Features;

namespace PriveLio.StoreHost;

internal static partial class Endpoints
{
    /// <summary>
    /// Only registers routes. The lambdas run later, once per matching request. The locals computed
    /// in this body (version, importUploadLimit) are evaluated once, when this method runs, and
    /// every request served by the lambdas that capture them reuses the same values.
    /// </summary>
    public static void MapStoreApi(this IEndpointRouteBuilder app)
    {
        // Every route below, and every route added by the Map*Api calls at the end, is relative to
        // this group, so "/health" is served at "/api/v1/health". Changing this string moves the
        // whole surface at once, and clients built against the old prefix stop matching.
        var api = app.MapGroup("/api/v1");
        // Takes the informational version and cuts it at the first '+', so "2.3.1+5f0c9e" becomes
        // "2.3.1" and a version without '+' comes through whole. If the attribute is absent, the
        // null-conditional chain short-circuits before Split, the whole expression is null, and
        // "0.0.0" is used instead.
        var version = typeof(Endpoints).Assembly
                          .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                          .Split('+')[0] ?? "0.0.0";

        // No actor is resolved, so any caller can read this. The version is the value captured
        // once at startup, the third field is a fixed "1", the minimum client comes from the bound
        // UpdateOptions, and the timestamp is taken fresh on each request in UTC, so it is the
        // server's clock, not the caller's.
        api.MapGet("/health", (UpdateOptions updates) => new HealthDto(
            "ok", version, "1", updates.MinimumClient, DateTime.UtcNow));

        // The status read needs neither an actor nor a local connection. Only the POST below is
        // restricted, so a remote client can still learn whether setup has happened.
        api.MapGet("/setup", (SetupService s, CancellationToken ct) => s.StatusAsync(ct));

        // Setup runs before any staff exist, so there is no actor to resolve. The local-connection
        // test stands in for that check.
        api.MapPost("/setup", async (HttpContext ctx, SetupRequest r, SetupService s, CancellationToken ct) =>
        {
            // The local-connection check comes before the service call, so a request from another
            // machine never reaches SetupAsync. A refusal is thrown as PermissionDeniedException
            // with the "setup.local_only" code rather than returned as a result.
            if (!RequestActor.IsLocal(ctx))
                throw new PermissionDeniedException("setup.local_only");
            // The service returns nothing, so the handler answers with its own 204 once setup
            // completes. An exception from SetupAsync propagates, and no 204 is written.
            await s.SetupAsync(r, ct);
            return Results.NoContent();
        });

        // a second or later till joins an existing business
        api.MapPost("/setup/join", async (HttpContext ctx, JoinBusinessRequest r, BusinessJoinService s, CancellationToken ct) =>
        {
            // Uses the same local-only check and the same error code as the first-time setup
            // above, so both ways of bringing a PC into a business are refused from another
            // machine in the same way.
            if (!RequestActor.IsLocal(ctx))
                throw new PermissionDeniedException("setup.local_only");
            // Unlike SetupAsync, JoinAsync returns a value, and that value is sent back as the
            // response body.
            return await s.JoinAsync(r, ct);
        });

        // Login has no actor yet. The device id read from the request is passed as-is, and it can
        // be null (the certificate acknowledgement below treats a null device id as "not a till"),
        // so LoginAsync has to accept a login with no device.
        api.MapPost("/auth/login", (HttpContext ctx, LoginRequest r, AuthService s, CancellationToken ct) =>
            s.LoginAsync(r, RequestActor.DeviceId(ctx), ct));

        // lock / logout, rather than quitting
        api.MapPost("/auth/logout", async (HttpContext ctx, AuthService s, CancellationToken ct) =>
        {
            // The actor is awaited and then discarded. The call stays so that resolving the caller
            // runs before the token is handed to the service, and anything it rejects stops the
            // logout first.
            await RequestActor.ActorAsync(ctx);
            // The bearer token is read straight from the request and passed on, so the service
            // ends the very session that made this call, not a session picked by id.
            await s.LogoutAsync(RequestActor.BearerToken(ctx), ct);
            // LogoutAsync returns nothing, so the 204 is built here.
            return Results.NoContent();
        });

        // The inner await resolves the actor first, and MeAsync then describes that same actor.
        // The response is whatever the service derives from the caller, with no id taken from the
        // route or query.
        api.MapGet("/me", async (HttpContext ctx, AuthService s, CancellationToken ct) =>
            await s.MeAsync(await RequestActor.ActorAsync(ctx), ct));

        // The caller has to resolve as an actor, but the store info itself is not tied to who
        // asks.
        api.MapGet("/store", async (HttpContext ctx, StoreInfoService s, CancellationToken ct) =>
        {
            // The resolved actor is thrown away. Only the act of resolving it guards this read,
            // because GetAsync takes no actor.
            await RequestActor.ActorAsync(ctx);
            // The same StoreInfoService.GetAsync also feeds the invoice and daily-sales PDFs
            // below, so what this returns is what those documents print in their headers.
            return await s.GetAsync(ct);
        });

        // the ways to list what is for sale, and each filter means the same thing everywhere
        // (MapStockPagesApi) - so a figure and the rows behind it are always the same rows
        api.MapGet("/products", async (HttpContext ctx, CatalogService s, string? q,
            int? page, int? pageSize, string? kind, Guid? brandId, string? category,
            bool? loose, string? status, string? stock, Guid? locationId, bool? review, CancellationToken ct) =>
            await s.SearchAsync(await RequestActor.ActorAsync(ctx), q, page ?? 1,
                pageSize ?? 50, ct,
                StockPagesEndpoints.Filter(kind, brandId, category, loose, status, stock, locationId, review)));
        // The ":guid" route constraint means a non-GUID segment does not match this route at all,
        // so "/products/abc" falls through to route-not-found instead of reaching GetAsync with a
        // bad id.
        api.MapGet("/products/{id:guid}", async (HttpContext ctx, CatalogService s, Guid id, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // The 201 Location header is the fixed collection path, not the new product's own path. A
        // client that wants the new id reads it from the body that CreateAsync returns.
        api.MapPost("/products", async (HttpContext ctx, CatalogService s, ProductUpsertRequest r, CancellationToken ct) =>
            Results.Created("/api/v1/products", await s.CreateAsync(await RequestActor.ActorAsync(ctx), r, ct)));
        // Create and update share ProductUpsertRequest. Here the id comes only from the route, so
        // an id inside the body, if the type has one, does not pick which product changes.
        api.MapPut("/products/{id:guid}", async (HttpContext ctx, CatalogService s, Guid id, ProductUpsertRequest r, CancellationToken ct) =>
            await s.UpdateAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // Takes no filter or paging, so BrandsAsync returns whatever set it chooses for the actor
        // in one response.
        api.MapGet("/brands", async (HttpContext ctx, CatalogService s, CancellationToken ct) =>
            await s.BrandsAsync(await RequestActor.ActorAsync(ctx), ct));
        // A missing "suggestions" flag becomes false. The flag is passed after the cancellation
        // token because of where it sits in CategoriesAsync's parameter list.
        api.MapGet("/categories", async (HttpContext ctx, CatalogService s, bool? suggestions, CancellationToken ct) =>
            await s.CategoriesAsync(await RequestActor.ActorAsync(ctx), ct, suggestions ?? false));
        // The code is a plain string segment with no constraint, so anything a scanner types
        // between slashes is matched. A code that contains '/' would not match this single-segment
        // route.
        api.MapGet("/scan/{code}", async (HttpContext ctx, CatalogService s, string code, CancellationToken ct) =>
            await s.ScanAsync(await RequestActor.ActorAsync(ctx), code, ct));

        // typed at the till to add an item the catalog does not have yet
        api.MapPost("/catalog/quick-add", async (HttpContext ctx, QuickAddService s, QuickAddItemRequest r, CancellationToken ct) =>
            await s.AddAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // a barcode typed at the till that is in no catalog
        api.MapPost("/catalog/quick-add/barcode", async (HttpContext ctx, QuickAddService s, QuickAddBarcodeRequest r, CancellationToken ct) =>
            await s.AddBarcodeAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // A POST with no body. Everything ReviewedAsync needs is the product id and the actor, so
        // calling it twice sends the same input twice.
        api.MapPost("/products/{id:guid}/reviewed", async (HttpContext ctx, CatalogService s, Guid id, CancellationToken ct) =>
            await s.MarkReviewedAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // Removal is a POST to a "remove" sub-path that carries a RemoveBarcodeRequest body,
        // rather than a DELETE, so the barcode being removed travels in the body instead of the
        // URL.
        api.MapPost("/products/{id:guid}/barcodes/remove", async (HttpContext ctx, CatalogService s, Guid id, RemoveBarcodeRequest r, CancellationToken ct) =>
            await s.RemoveBarcodeAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // prefix search, the same one the sale screen's ledger autocomplete uses
        api.MapGet("/customers", async (HttpContext ctx, PartyService s, string? q, CancellationToken ct) =>
            await s.CustomersAsync(await RequestActor.ActorAsync(ctx), q, ct));
        // Fetches one customer by its GUID. A non-GUID id does not match the route.
        api.MapGet("/customers/{id:guid}", async (HttpContext ctx, PartyService s, Guid id, CancellationToken ct) =>
            await s.GetCustomerAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // Passing null as the id is what makes SaveCustomerAsync create a new customer. The PUT
        // below passes the route id to the same method to update one, so both paths share one set
        // of rules.
        api.MapPost("/customers", async (HttpContext ctx, PartyService s, CustomerUpsertRequest r, CancellationToken ct) =>
            await s.SaveCustomerAsync(await RequestActor.ActorAsync(ctx), null, r, ct));
        // The route id is the one saved, paired with the body. Sending the PUT for an id that does
        // not exist is left to SaveCustomerAsync to handle.
        api.MapPut("/customers/{id:guid}", async (HttpContext ctx, PartyService s, Guid id, CustomerUpsertRequest r, CancellationToken ct) =>
            await s.SaveCustomerAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // customer khata, paged, with the balance filter that spares the screen holding every card at once
        api.MapGet("/customers/accounts", async (HttpContext ctx, PartyService s, string? q, string? balance,
            int? page, int? pageSize, CancellationToken ct) =>
            await s.CustomerAccountsAsync(await RequestActor.ActorAsync(ctx), q, balance,
                page ?? 1, pageSize ?? 50, ct));

        // supplier khata page
        api.MapGet("/suppliers/accounts", async (HttpContext ctx, PartyService s, string? q, string? balance,
            int? page, int? pageSize, CancellationToken ct) =>
            await s.SupplierAccountsAsync(await RequestActor.ActorAsync(ctx), q, balance,
                page ?? 1, pageSize ?? 50, ct));

        // type-ahead for a purchase's supplier
        api.MapGet("/suppliers", async (HttpContext ctx, PartyService s, string? q, CancellationToken ct) =>
            await s.SuppliersAsync(await RequestActor.ActorAsync(ctx), q, ct));
        // a new supplier, added ahead of first purchase rather than typed into a purchase by name (ADR 0031)
        api.MapPost("/suppliers", async (HttpContext ctx, PartyService s, SupplierUpsertRequest r, CancellationToken ct) =>
            await s.SaveSupplierAsync(await RequestActor.ActorAsync(ctx), null, r, ct));
        // Follows the customer pattern: POST passes a null id to create, and this PUT passes the
        // route id to update, through the one SaveSupplierAsync.
        api.MapPut("/suppliers/{id:guid}", async (HttpContext ctx, PartyService s, Guid id, SupplierUpsertRequest r, CancellationToken ct) =>
            await s.SaveSupplierAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // The page size falls back in two steps: pageSize if sent, else take, else 50. So
        // "?take=20" alone gives 20 rows, and "?take=20&pageSize=10" gives 10. A missing "unpaid"
        // becomes false, and status goes last, after the token, to match ListAsync's signature.
        api.MapGet("/purchases", async (HttpContext ctx, PurchaseService s, DateOnly? from, DateOnly? to,
            Guid? supplierId, string? q, bool? unpaid, int? page, int? pageSize, int? take, string? status, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), from, to, supplierId, q, unpaid ?? false,
                page ?? 1, pageSize ?? take ?? 50, ct, status));
        // Detail of one purchase, with the route id and the actor handed to DetailAsync.
        api.MapGet("/purchases/{id:guid}", async (HttpContext ctx, PurchaseService s, Guid id, CancellationToken ct) =>
            await s.DetailAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // Posting a purchase is one call. The body and the actor go to PostAsync, and its result
        // is the response, with no 201 or Location header as the product create has.
        api.MapPost("/purchases", async (HttpContext ctx, PurchaseService s, PostPurchaseRequest r, CancellationToken ct) =>
            await s.PostAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // Quoting and posting take different request types, QuoteRequest and PostSaleRequest, so
        // the two are bound separately. Nothing here links a quote to the sale posted after it.
        api.MapPost("/sales/quote", async (HttpContext ctx, SaleService s, QuoteRequest r, CancellationToken ct) =>
            await s.QuoteAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // The sale is posted with the caller's actor, and PostAsync's result is returned as it is,
        // as a 200.
        api.MapPost("/sales", async (HttpContext ctx, SaleService s, PostSaleRequest r, CancellationToken ct) =>
            await s.PostAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // recent bills, newest first: the picker that replaced typing a sale number blind, and
        // the sale screen's own bill list
        api.MapGet("/sales", async (HttpContext ctx, SaleService s, DateOnly? date, DateOnly? from, DateOnly? to,
            string? q, Guid? customerId, Guid? staffId, Guid? counterId, string? status,
            int? page, int? pageSize, string? fbr, string? tier, CancellationToken ct) =>
            // from/to is what the across-days picker sends; date is the till's one-day screen
            await s.ListAsync(await RequestActor.ActorAsync(ctx),
                new SaleListQuery(from ?? date, to ?? date, q, customerId, staffId,
                    counterId,
                    fbr == "pending" ? "fbr_pending" : string.IsNullOrWhiteSpace(status) ? null : status,
                    page ?? 1, pageSize ?? 50,
                    string.IsNullOrWhiteSpace(tier) ? null : tier), ct));
        // This route sits beside "/sales/by-number/{**number}". The ":guid" constraint keeps a
        // bill number, which is not a GUID, from ever matching here.
        api.MapGet("/sales/{id:guid}", async (HttpContext ctx, SaleService s, Guid id, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // a bill by its printed number, which is what a counter types at the till. The number is
        // one piece, and route matching does not decode a slash before it splits one on it.
        api.MapGet("/sales/by-number/{**number}", async (HttpContext ctx, SaleService s, string number, CancellationToken ct) =>
            await s.GetByNumberAsync(await RequestActor.ActorAsync(ctx), Uri.UnescapeDataString(number), ct));

        // the PDF is server-rendered, so every channel prints identically. Rendered on demand
        // rather than stored
        api.MapGet("/sales/{id:guid}/invoice.pdf", async (HttpContext ctx, SaleService s,
            StoreInfoService store, PriveLio.Application.Settings.StoreProfileService profile,
            Guid id, int? copy, CancellationToken ct) =>
        {
            // The sale is loaded through the actor first, so whatever GetAsync enforces for the
            // caller also decides whether the PDF is produced. The store info and logo that follow
            // are read without an actor.
            var sale = await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct);
            // The same store info that "/store" returns, used here for the printed header.
            var info = await store.GetAsync(ct);
            // An absent "copy" query value becomes 0, and that number is handed to the renderer as
            // it stands.
            var copyNumber = copy ?? 0;
            // The logo is read through PrintedLogoAsync with no actor, so it is the store-wide
            // printed logo and not a per-user one.
            var logo = await profile.PrintedLogoAsync(ct);
            // The file name swaps each '/' in the bill number for '-', so a number like "S/0042"
            // downloads as "S-0042.pdf". A slash would otherwise not be a valid character in a
            // file name on the client's disk.
            return Results.File(PriveLio.Printing.Pdf.SaleInvoice(sale, info, copyNumber, logo), "application/pdf",
                sale.Number.Replace('/', '-') + ".pdf");
        });

        // A void is a POST with a VoidSaleRequest body against the sale's GUID. The sale record is
        // not deleted by this route, since VoidAsync is what acts on it.
        api.MapPost("/sales/{id:guid}/void", async (HttpContext ctx, SaleVoidService s, Guid id, VoidSaleRequest r, CancellationToken ct) =>
            await s.VoidAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // The business profile lives in StoreProfileService, which also serves the receipt
        // settings, the receipt logo and the logo the invoice PDF prints.
        api.MapGet("/settings/business", async (HttpContext ctx, PriveLio.Application.Settings.StoreProfileService s, CancellationToken ct) =>
            await s.BusinessAsync(await RequestActor.ActorAsync(ctx), ct));
        // The save takes the whole SaveBusinessProfileRequest, and its result is returned
        // directly, so the client sees what the service actually stored.
        api.MapPut("/settings/business", async (HttpContext ctx, PriveLio.Application.Settings.StoreProfileService s, SaveBusinessProfileRequest r, CancellationToken ct) =>
            await s.SaveBusinessAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // The receipt settings are read through the same StoreProfileService as the business
        // profile.
        api.MapGet("/settings/receipt", async (HttpContext ctx, PriveLio.Application.Settings.StoreProfileService s, CancellationToken ct) =>
            await s.ReceiptAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves the receipt settings. The invoice PDF route reads its logo from this same service,
        // so what is saved here can show up on invoices.
        api.MapPut("/settings/receipt", async (HttpContext ctx, PriveLio.Application.Settings.StoreProfileService s, SaveReceiptSettingsRequest r, CancellationToken ct) =>
            await s.SaveReceiptAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Unlike PrintedLogoAsync in the invoice route, LogoAsync is given the actor, so this read
        // goes through whatever per-caller handling the service applies.
        api.MapGet("/receipt-logo", async (HttpContext ctx, PriveLio.Application.Settings.StoreProfileService s, CancellationToken ct) =>
            await s.LogoAsync(await RequestActor.ActorAsync(ctx), ct));
        // Label settings have their own LabelSettingsService, separate from the scale-label
        // settings further down.
        api.MapGet("/settings/labels", async (HttpContext ctx, PriveLio.Application.Settings.LabelSettingsService s, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), ct));
        // The PUT takes a SaveLabelSettingsRequest and returns what SaveAsync returns.
        api.MapPut("/settings/labels", async (HttpContext ctx, PriveLio.Application.Settings.LabelSettingsService s, SaveLabelSettingsRequest r, CancellationToken ct) =>
            await s.SaveAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // The store preset is read and saved through StorePresetService, with the same GET and PUT
        // pattern as the other settings routes.
        api.MapGet("/settings/preset", async (HttpContext ctx, PriveLio.Application.Settings.StorePresetService s, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves the preset with the caller's actor. Whatever else a preset changes is decided
        // inside SaveAsync.
        api.MapPut("/settings/preset", async (HttpContext ctx, PriveLio.Application.Settings.StorePresetService s, SaveStorePresetRequest r, CancellationToken ct) =>
            await s.SaveAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Payments
        api.MapGet("/settings/payments", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, CancellationToken ct) =>
            await s.PaymentsAsync(await RequestActor.ActorAsync(ctx), ct));
        // Each ShopSettingsService section is a GET and a PUT on the same path with its own
        // request type, so a client can send back what it read after editing it.
        api.MapPut("/settings/payments", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, SavePaymentSettingsRequest r, CancellationToken ct) =>
            await s.SavePaymentsAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Sales
        api.MapGet("/settings/sales", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, CancellationToken ct) =>
            await s.SalesAsync(await RequestActor.ActorAsync(ctx), ct));
        // The sales section follows the same pairing. SaveSalesSettingsRequest is bound from the
        // JSON body.
        api.MapPut("/settings/sales", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, SaveSalesSettingsRequest r, CancellationToken ct) =>
            await s.SaveSalesAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Walk-in customers
        api.MapGet("/settings/walk-in", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, CancellationToken ct) =>
            await s.WalkInAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves the walk-in customer settings through ShopSettingsService.
        api.MapPut("/settings/walk-in", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, SaveWalkInSettingsRequest r, CancellationToken ct) =>
            await s.SaveWalkInAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Price mode: which price the units of an item are shown at, wholesale or retail
        api.MapGet("/settings/price-mode", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, CancellationToken ct) =>
            await s.PriceModeAsync(await RequestActor.ActorAsync(ctx), ct));
        // The price-mode choice is saved through the same service as the other shop settings.
        api.MapPut("/settings/price-mode", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, SavePriceModeSettingsRequest r, CancellationToken ct) =>
            await s.SavePriceModeAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Bill numbers: the counters the next sale and return numbers are taken from
        api.MapGet("/settings/bill-numbers", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, CancellationToken ct) =>
            await s.BillNumbersAsync(await RequestActor.ActorAsync(ctx), ct));
        // This PUT and the preview POST just below bind the same SaveBillNumberSettingsRequest, so
        // a form can send one body to preview and then the identical body to save. Only the PUT
        // persists anything.
        api.MapPut("/settings/bill-numbers", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, SaveBillNumberSettingsRequest r, CancellationToken ct) =>
            await s.SaveBillNumbersAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // the same, worked out and returned without saving
        api.MapPost("/settings/bill-numbers/preview", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, SaveBillNumberSettingsRequest r, CancellationToken ct) =>
            await s.PreviewBillNumbersAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Cash
        api.MapGet("/settings/cash", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, CancellationToken ct) =>
            await s.CashAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves the cash settings, following the section pattern.
        api.MapPut("/settings/cash", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, SaveCashSettingsRequest r, CancellationToken ct) =>
            await s.SaveCashAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Khata accounts
        api.MapGet("/settings/khata", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, CancellationToken ct) =>
            await s.KhataAsync(await RequestActor.ActorAsync(ctx), ct));
        // The khata settings save. The customer and supplier account pages above are separate read
        // routes on PartyService.
        api.MapPut("/settings/khata", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, SaveKhataSettingsRequest r, CancellationToken ct) =>
            await s.SaveKhataAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Customer statement: what a customer statement prints
        api.MapGet("/settings/statements", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, CancellationToken ct) =>
            await s.StatementsAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves what a customer statement prints. The statement routes further down are produced
        // by PartyPaymentService.
        api.MapPut("/settings/statements", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, SaveStatementSettingsRequest r, CancellationToken ct) =>
            await s.SaveStatementsAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Expense categories: the list expenses are recorded against. ListAsync includes retired ones;
        // the post form reads ActiveAsync
        api.MapGet("/settings/expense-categories", async (HttpContext ctx, PriveLio.Application.Operations.ExpenseCategoryService s, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));
        // Adds a category to the list that the GET above returns in full, retired ones included.
        api.MapPost("/settings/expense-categories", async (HttpContext ctx, PriveLio.Application.Operations.ExpenseCategoryService s, AddExpenseCategoryRequest r, CancellationToken ct) =>
            await s.AddAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Categories are addressed by a string code, not a GUID, and the segment has no
        // constraint, so any single path segment reaches UpdateAsync as the code.
        api.MapPut("/settings/expense-categories/{code}", async (HttpContext ctx, PriveLio.Application.Operations.ExpenseCategoryService s, string code, UpdateExpenseCategoryRequest r, CancellationToken ct) =>
            await s.UpdateAsync(await RequestActor.ActorAsync(ctx), code, r, ct));
        // Settings - Alerts
        api.MapGet("/settings/alerts", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, CancellationToken ct) =>
            await s.AlertsAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves the alert settings.
        api.MapPut("/settings/alerts", async (HttpContext ctx, PriveLio.Application.Settings.ShopSettingsService s, SaveAlertSettingsRequest r, CancellationToken ct) =>
            await s.SaveAlertsAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Barcodes: how a packed item comes to have a barcode, and what the till
        // does with a barcode it cannot match
        api.MapGet("/settings/barcodes", async (HttpContext ctx, PriveLio.Application.Settings.ProductSettingsService s, CancellationToken ct) =>
            await s.BarcodesAsync(await RequestActor.ActorAsync(ctx), ct));
        // Barcode rules go through ProductSettingsService, which also owns item defaults, expiry,
        // quick add and tax prices.
        api.MapPut("/settings/barcodes", async (HttpContext ctx, PriveLio.Application.Settings.ProductSettingsService s, SaveBarcodeRulesRequest r, CancellationToken ct) =>
            await s.SaveBarcodesAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Item defaults
        api.MapGet("/settings/item-defaults", async (HttpContext ctx, PriveLio.Application.Settings.ProductSettingsService s, CancellationToken ct) =>
            await s.ItemDefaultsAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves the defaults a new item starts with.
        api.MapPut("/settings/item-defaults", async (HttpContext ctx, PriveLio.Application.Settings.ProductSettingsService s, SaveItemDefaultsRequest r, CancellationToken ct) =>
            await s.SaveItemDefaultsAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Expiry: how close an item's expiry date comes before the till flags it
        api.MapGet("/settings/expiry", async (HttpContext ctx, PriveLio.Application.Settings.ProductSettingsService s, CancellationToken ct) =>
            await s.ExpiryAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves the expiry warning settings.
        api.MapPut("/settings/expiry", async (HttpContext ctx, PriveLio.Application.Settings.ProductSettingsService s, SaveExpirySettingsRequest r, CancellationToken ct) =>
            await s.SaveExpiryAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Quick add
        api.MapGet("/settings/quick-add", async (HttpContext ctx, PriveLio.Application.Settings.ProductSettingsService s, CancellationToken ct) =>
            await s.QuickAddAsync(await RequestActor.ActorAsync(ctx), ct));
        // The quick-add settings saved here sit apart from the "/catalog/quick-add" routes that
        // actually add items.
        api.MapPut("/settings/quick-add", async (HttpContext ctx, PriveLio.Application.Settings.ProductSettingsService s, SaveQuickAddSettingsRequest r, CancellationToken ct) =>
            await s.SaveQuickAddAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Tax prices: how a packed item's tax is read off its MRP (ADR-0097)
        api.MapGet("/settings/tax-prices", async (HttpContext ctx, PriveLio.Application.Settings.ProductSettingsService s, CancellationToken ct) =>
            await s.TaxPricesAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves how tax is read from a packed item's price.
        api.MapPut("/settings/tax-prices", async (HttpContext ctx, PriveLio.Application.Settings.ProductSettingsService s, SaveTaxPricesRequest r, CancellationToken ct) =>
            await s.SaveTaxPricesAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Buying
        api.MapGet("/settings/buying", async (HttpContext ctx, PriveLio.Application.Settings.BuyingSettingsService s, CancellationToken ct) =>
            await s.BuyingAsync(await RequestActor.ActorAsync(ctx), ct));
        // The buying settings are handled by BuyingSettingsService, along with purchase numbers
        // and transfers.
        api.MapPut("/settings/buying", async (HttpContext ctx, PriveLio.Application.Settings.BuyingSettingsService s, SaveBuyingSettingsRequest r, CancellationToken ct) =>
            await s.SaveBuyingAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Purchase numbers, and their preview that does not save
        api.MapGet("/settings/purchase-numbers", async (HttpContext ctx, PriveLio.Application.Settings.BuyingSettingsService s, CancellationToken ct) =>
            await s.PurchaseNumbersAsync(await RequestActor.ActorAsync(ctx), ct));
        // As with bill numbers, the save and the preview POST below share
        // SavePurchaseNumberSettingsRequest, and only this PUT persists.
        api.MapPut("/settings/purchase-numbers", async (HttpContext ctx, PriveLio.Application.Settings.BuyingSettingsService s, SavePurchaseNumberSettingsRequest r, CancellationToken ct) =>
            await s.SavePurchaseNumbersAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // The preview runs the same request through PreviewPurchaseNumbersAsync and returns the
        // result without saving it.
        api.MapPost("/settings/purchase-numbers/preview", async (HttpContext ctx, PriveLio.Application.Settings.BuyingSettingsService s, SavePurchaseNumberSettingsRequest r, CancellationToken ct) =>
            await s.PreviewPurchaseNumbersAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Transfers
        api.MapGet("/settings/transfers", async (HttpContext ctx, PriveLio.Application.Settings.BuyingSettingsService s, CancellationToken ct) =>
            await s.TransfersAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves the transfer settings through BuyingSettingsService.
        api.MapPut("/settings/transfers", async (HttpContext ctx, PriveLio.Application.Settings.BuyingSettingsService s, SaveTransferSettingsRequest r, CancellationToken ct) =>
            await s.SaveTransfersAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Business day: where a business day begins
        api.MapGet("/settings/business-day", async (HttpContext ctx, PriveLio.Application.Settings.BusinessSettingsService s, CancellationToken ct) =>
            await s.BusinessDayAsync(await RequestActor.ActorAsync(ctx), ct));
        // Business-day settings are handled by BusinessSettingsService, as are documents and
        // opening hours.
        api.MapPut("/settings/business-day", async (HttpContext ctx, PriveLio.Application.Settings.BusinessSettingsService s, SaveBusinessDaySettingsRequest r, CancellationToken ct) =>
            await s.SaveBusinessDayAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Settings - Documents
        api.MapGet("/settings/documents", async (HttpContext ctx, PriveLio.Application.Settings.BusinessSettingsService s, CancellationToken ct) =>
            await s.DocumentsAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves the document settings.
        api.MapPut("/settings/documents", async (HttpContext ctx, PriveLio.Application.Settings.BusinessSettingsService s, SaveDocumentSettingsRequest r, CancellationToken ct) =>
            await s.SaveDocumentsAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Opening hours: the published weekly schedule
        api.MapGet("/settings/opening-hours", async (HttpContext ctx, PriveLio.Application.Settings.BusinessSettingsService s, CancellationToken ct) =>
            await s.OpeningHoursAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves the weekly opening-hours schedule.
        api.MapPut("/settings/opening-hours", async (HttpContext ctx, PriveLio.Application.Settings.BusinessSettingsService s, SaveOpeningHoursRequest r, CancellationToken ct) =>
            await s.SaveOpeningHoursAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // scale label (sticker) settings
        api.MapGet("/settings/scale-labels", async (HttpContext ctx, PriveLio.Application.Scales.ScaleLabelService s, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), ct));
        // Scale-label settings come from the Scales namespace's ScaleLabelService, not from the
        // Settings services used above.
        api.MapPut("/settings/scale-labels", async (HttpContext ctx, PriveLio.Application.Scales.ScaleLabelService s, SaveScaleLabelSettingsRequest r, CancellationToken ct) =>
            await s.SaveAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // FBR POS invoicing (12.1): the store's POS settings, the tax profile, and the fiscal
        // documents themselves
        api.MapGet("/fiscal/fbr-pos", async (HttpContext ctx, PriveLio.Application.Fiscal.FiscalService s, CancellationToken ct) =>
            await s.FbrPosAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves the FBR POS settings that the GET above returns.
        api.MapPut("/fiscal/fbr-pos", async (HttpContext ctx, PriveLio.Application.Fiscal.FiscalService s, SaveFbrPosSettingsRequest r, CancellationToken ct) =>
            await s.SaveFbrPosAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Asks for an immediate send of one fiscal document by id. There is no body, so the
        // document's own stored state is all the service has to work from.
        api.MapPost("/fiscal/documents/{id:guid}/send", async (HttpContext ctx, PriveLio.Application.Fiscal.FiscalService s, Guid id, CancellationToken ct) =>
            await s.SendNowAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // Resolve is the one fiscal document action that carries a body (ResolveFiscalRequest).
        // Send, reconcile and retry take only the id.
        api.MapPost("/fiscal/documents/{id:guid}/resolve", async (HttpContext ctx, PriveLio.Application.Fiscal.FiscalService s, Guid id, ResolveFiscalRequest r, CancellationToken ct) =>
            await s.ResolveAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // The tax profile is read and saved through the same FiscalService as the documents.
        api.MapGet("/fiscal/profile", async (HttpContext ctx, PriveLio.Application.Fiscal.FiscalService s, CancellationToken ct) =>
            await s.ProfileAsync(await RequestActor.ActorAsync(ctx), ct));
        // Saves the tax profile.
        api.MapPut("/fiscal/profile", async (HttpContext ctx, PriveLio.Application.Fiscal.FiscalService s, SaveTaxProfileRequest r, CancellationToken ct) =>
            await s.SaveProfileAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Lists the fiscal documents with no paging or filter parameters.
        api.MapGet("/fiscal/documents", async (HttpContext ctx, PriveLio.Application.Fiscal.FiscalService s, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));
        // One fiscal document by GUID.
        api.MapGet("/fiscal/documents/{id:guid}", async (HttpContext ctx, PriveLio.Application.Fiscal.FiscalService s, Guid id, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // Reconcile and retry below are separate POSTs, each with only the route id and the actor.
        // Which state a document must be in for each is checked inside FiscalService.
        api.MapPost("/fiscal/documents/{id:guid}/reconcile", async (HttpContext ctx, PriveLio.Application.Fiscal.FiscalService s, Guid id, CancellationToken ct) =>
            await s.ReconcileAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // Retry, like send and reconcile, returns whatever the service returns for that document.
        api.MapPost("/fiscal/documents/{id:guid}/retry", async (HttpContext ctx, PriveLio.Application.Fiscal.FiscalService s, Guid id, CancellationToken ct) =>
            await s.RetryAsync(await RequestActor.ActorAsync(ctx), id, ct));

        // support (12.3): diagnostics, and the store's backups
        api.MapGet("/diagnostics", async (HttpContext ctx, PriveLio.Infrastructure.DiagnosticsService s, CancellationToken ct) =>
            await s.CollectAsync(await RequestActor.ActorAsync(ctx), ct));
        // The backup status and the on-demand backup below come from the Infrastructure
        // BackupService rather than an Application service.
        api.MapGet("/backups", async (HttpContext ctx, PriveLio.Infrastructure.Backups.BackupService s, CancellationToken ct) =>
            await s.StatusAsync(await RequestActor.ActorAsync(ctx), ct));
        // A bodyless POST that asks for a backup now, with the actor passed in.
        api.MapPost("/backups", async (HttpContext ctx, PriveLio.Infrastructure.Backups.BackupService s, CancellationToken ct) =>
            await s.BackUpNowAsync(await RequestActor.ActorAsync(ctx), ct));
        // Sets the backup password from a SetBackupPasswordRequest body with a PUT, since the
        // password is one value that each call replaces.
        api.MapPut("/backups/password", async (HttpContext ctx, PriveLio.Infrastructure.Backups.BackupService s, SetBackupPasswordRequest r, CancellationToken ct) =>
            await s.SetPasswordAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // restoring a backup: the upload, a preview, the restore itself and its status
        api.MapPost("/backups/restore/upload", async (HttpContext ctx, PriveLio.Infrastructure.Backups.RestoreService s,
                SetupService setup, string? name, CancellationToken ct) =>
            // the cap is what an eight gigabyte backup needs, not what the asp.net default allows
            await s.UploadAsync(await RestoreActorAsync(ctx, setup, ct), ctx.Request.Body, name, ct))
           .WithMetadata(new Microsoft.AspNetCore.Mvc.RequestSizeLimitAttribute(8589934592));

        // Like the upload above, which streams the raw request body straight to UploadAsync with a
        // cap of 8,589,934,592 bytes (8 × 1024³), every restore route resolves its actor through
        // RestoreActorAsync, which is handed the SetupService, instead of through
        // RequestActor.ActorAsync.
        api.MapPost("/backups/restore/preview", async (HttpContext ctx, PriveLio.Infrastructure.Backups.RestoreService s,
                SetupService setup, RestorePreviewRequest r, CancellationToken ct) =>
            await s.PreviewAsync(await RestoreActorAsync(ctx, setup, ct), r, ct));
        // The restore returns 202 Accepted with no Location header and the service's result as the
        // body, so the client polls the GET below for progress instead of waiting on this request.
        api.MapPost("/backups/restore", async (HttpContext ctx, PriveLio.Infrastructure.Backups.RestoreService s,
                SetupService setup, RestoreRequest r, CancellationToken ct) =>
            Results.Accepted((string?)null, await s.RestoreAsync(await RestoreActorAsync(ctx, setup, ct), r, ct)));
        // The restore status read, resolved through the same RestoreActorAsync as the other
        // restore routes.
        api.MapGet("/backups/restore", async (HttpContext ctx, PriveLio.Infrastructure.Backups.RestoreService s,
                SetupService setup, CancellationToken ct) =>
            await s.StatusAsync(await RestoreActorAsync(ctx, setup, ct), ct));

        // the money reports (12.5): profit and loss for a period, what stock is worth
        // today, who is overdue, and where revenue came from
        api.MapGet("/reports/profit-loss", async (HttpContext ctx, PriveLio.Application.Reporting.AnalysisService s, DateOnly from, DateOnly to, CancellationToken ct) =>
            await s.ProfitLossAsync(await RequestActor.ActorAsync(ctx), from, to, ct));
        // Stock valuation takes no date. It is computed for the moment of the request.
        api.MapGet("/reports/stock-valuation", async (HttpContext ctx, PriveLio.Application.Reporting.AnalysisService s, CancellationToken ct) =>
            await s.StockValuationAsync(await RequestActor.ActorAsync(ctx), ct));
        // Only the exact string "supplier" selects suppliers. Anything else, including a missing
        // party, "Supplier" or a typo, falls to customers. A missing asOf is passed as null to
        // AgingAsync.
        api.MapGet("/reports/aging", async (HttpContext ctx, PriveLio.Application.Reporting.AnalysisService s, string? party, DateOnly? asOf, CancellationToken ct) =>
            await s.AgingAsync(await RequestActor.ActorAsync(ctx), party == "supplier" ? PartyTypeDto.Supplier : PartyTypeDto.Customer, asOf, ct));
        // Here from and to are non-nullable DateOnly query parameters, so the framework rejects a
        // request that leaves either one out before the handler runs, unlike the lists above where
        // dates are optional.
        api.MapGet("/reports/brands", async (HttpContext ctx, PriveLio.Application.Reporting.AnalysisService s, DateOnly from, DateOnly to, CancellationToken ct) =>
            await s.BrandPerformanceAsync(await RequestActor.ActorAsync(ctx), from, to, ct));
        // A missing take means 100 titles. from and to are required as in the other period
        // reports.
        api.MapGet("/reports/sales-by-title", async (HttpContext ctx, PriveLio.Application.Reporting.AnalysisService s, DateOnly from, DateOnly to, int? take, CancellationToken ct) =>
            await s.SalesByTitleAsync(await RequestActor.ActorAsync(ctx), from, to, take ?? 100, ct));
        // Sales split by tender over the required from/to range.
        api.MapGet("/reports/sales-by-tender", async (HttpContext ctx, PriveLio.Application.Reporting.AnalysisService s, DateOnly from, DateOnly to, CancellationToken ct) =>
            await s.SalesByTenderAsync(await RequestActor.ActorAsync(ctx), from, to, ct));
        // per day, not summed (see SalesByDayDto)
        api.MapGet("/reports/sales-by-day", async (HttpContext ctx, PriveLio.Application.Reporting.AnalysisService s, DateOnly from, DateOnly to, CancellationToken ct) =>
            await s.SalesByDayAsync(await RequestActor.ActorAsync(ctx), from, to, ct));
        // Purchases grouped by supplier over the same required range.
        api.MapGet("/reports/purchases-by-supplier", async (HttpContext ctx, PriveLio.Application.Reporting.AnalysisService s, DateOnly from, DateOnly to, CancellationToken ct) =>
            await s.PurchasesBySupplierAsync(await RequestActor.ActorAsync(ctx), from, to, ct));
        // the physical count (12.7)
        api.MapPost("/stock-counts", async (HttpContext ctx, PriveLio.Application.Trade.StockCountService s, CreateStockCountRequest r, CancellationToken ct) =>
            await s.CreateAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Lists stock counts with no paging or filters.
        api.MapGet("/stock-counts", async (HttpContext ctx, PriveLio.Application.Trade.StockCountService s, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));
        // One stock count with its detail.
        api.MapGet("/stock-counts/{id:guid}", async (HttpContext ctx, PriveLio.Application.Trade.StockCountService s, Guid id, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // Recording lines is a PUT under the count, so a client can resend the lines it holds. How
        // they merge with lines already recorded is up to RecordAsync.
        api.MapPut("/stock-counts/{id:guid}/lines", async (HttpContext ctx, PriveLio.Application.Trade.StockCountService s, Guid id, RecordStockCountRequest r, CancellationToken ct) =>
            await s.RecordAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // Posting takes its own PostStockCountRequest body. Cancel, below, takes none.
        api.MapPost("/stock-counts/{id:guid}/post", async (HttpContext ctx, PriveLio.Application.Trade.StockCountService s, Guid id, PostStockCountRequest r, CancellationToken ct) =>
            await s.PostAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // Cancelling needs only the id and the actor.
        api.MapPost("/stock-counts/{id:guid}/cancel", async (HttpContext ctx, PriveLio.Application.Trade.StockCountService s, Guid id, CancellationToken ct) =>
            await s.CancelAsync(await RequestActor.ActorAsync(ctx), id, ct));

        // cash movements (12.17): expenses, cash transfers, and the period lock
        api.MapGet("/expenses/categories", async (HttpContext ctx, PriveLio.Application.Operations.ExpenseCategoryService s, CancellationToken ct) =>
            await s.ActiveAsync(await RequestActor.ActorAsync(ctx), ct));
        // Expenses are posted through CashMovementService. The categories they are posted against
        // come from ExpenseCategoryService's ActiveAsync on the route just above, not from its
        // ListAsync.
        api.MapPost("/expenses", async (HttpContext ctx, PriveLio.Application.Operations.CashMovementService s, PostExpenseRequest r, CancellationToken ct) =>
            await s.ExpenseAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Cash transfers are posted through the same CashMovementService as expenses.
        api.MapPost("/cash-transfers", async (HttpContext ctx, PriveLio.Application.Operations.CashMovementService s, PostCashTransferRequest r, CancellationToken ct) =>
            await s.TransferAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // All filters are optional. The null passed between the token and kind fills a positional
        // parameter of ListAsync that this route never sets.
        api.MapGet("/cash-movements", async (HttpContext ctx, PriveLio.Application.Operations.CashMovementService s,
            DateOnly? from, DateOnly? to, string? kind, string? category, string? status, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), from, to, ct, null, kind, category, status));
        // The period lock is read with a GET and set with a POST on the same path.
        api.MapGet("/accounting/period-lock", async (HttpContext ctx, PriveLio.Application.Operations.CashMovementService s, CancellationToken ct) =>
        {
            await RequestActor.ActorAsync(ctx); // the locked period is store-wide, and what is locked decides whether a past move can be entered or amended
            // PeriodLockAsync takes no actor, so every caller who resolves as an actor sees the
            // same answer.
            return await s.PeriodLockAsync(ct);
        });
        // Setting the lock, unlike reading it, passes the actor and a PeriodLockRequest body to
        // the service.
        api.MapPost("/accounting/period-lock", async (HttpContext ctx, PriveLio.Application.Operations.CashMovementService s, PeriodLockRequest r, CancellationToken ct) =>
            await s.SetPeriodLockAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // price lists, quantity breaks and promotions - these set the price a sale is checked against
        api.MapGet("/price-lists", async (HttpContext ctx, PriveLio.Application.Catalog.PricingService s, CancellationToken ct) =>
            await s.ListsAsync(await RequestActor.ActorAsync(ctx), ct));
        // One price list by GUID.
        api.MapGet("/price-lists/{id:guid}", async (HttpContext ctx, PriveLio.Application.Catalog.PricingService s, Guid id, CancellationToken ct) =>
            await s.GetListAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // A null id creates a price list, and the PUT below updates one, both through
        // SaveListAsync.
        api.MapPost("/price-lists", async (HttpContext ctx, PriveLio.Application.Catalog.PricingService s, SavePriceListRequest r, CancellationToken ct) =>
            await s.SaveListAsync(await RequestActor.ActorAsync(ctx), null, r, ct));
        // Updates the price list named by the route id.
        api.MapPut("/price-lists/{id:guid}", async (HttpContext ctx, PriveLio.Application.Catalog.PricingService s, Guid id, SavePriceListRequest r, CancellationToken ct) =>
            await s.SaveListAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // one product's quantity-break tiers
        api.MapGet("/quantity-breaks", async (HttpContext ctx, PriveLio.Application.Catalog.PricingService s, Guid? productId, CancellationToken ct) =>
            await s.BreaksAsync(await RequestActor.ActorAsync(ctx), productId, ct));
        // Breaks are read through a productId query value but saved under
        // "/products/{id}/quantity-breaks". Both go to PricingService for one product's tiers.
        api.MapPut("/products/{id:guid}/quantity-breaks", async (HttpContext ctx, PriveLio.Application.Catalog.PricingService s, Guid id, SaveQuantityBreaksRequest r, CancellationToken ct) =>
            await s.SaveBreaksAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // Only "all=true" gets the wider list. A missing or false flag passes false.
        api.MapGet("/promotions", async (HttpContext ctx, PriveLio.Application.Catalog.PricingService s, bool? all, CancellationToken ct) =>
            await s.PromotionsAsync(await RequestActor.ActorAsync(ctx), all == true, ct));
        // A null id creates a promotion, and the PUT below updates one by id.
        api.MapPost("/promotions", async (HttpContext ctx, PriveLio.Application.Catalog.PricingService s, SavePromotionRequest r, CancellationToken ct) =>
            await s.SavePromotionAsync(await RequestActor.ActorAsync(ctx), null, r, ct));
        // Updates the promotion named by the route id.
        api.MapPut("/promotions/{id:guid}", async (HttpContext ctx, PriveLio.Application.Catalog.PricingService s, Guid id, SavePromotionRequest r, CancellationToken ct) =>
            await s.SavePromotionAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // Ending a promotion is its own POST with an EndPromotionRequest body, not a save that
        // changes its dates.
        api.MapPost("/promotions/{id:guid}/end", async (HttpContext ctx, PriveLio.Application.Catalog.PricingService s, Guid id, EndPromotionRequest r, CancellationToken ct) =>
            await s.EndPromotionAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // shelf-label printing (12.21): the file, and the job it is laid out from. The file is
        // built from that same job, so the PDF and the job never come apart.
        api.MapPost("/labels.pdf", async (HttpContext ctx, PriveLio.Application.Catalog.LabelService s, LabelRequest r, CancellationToken ct) =>
            Results.File(PriveLio.Printing.Pdf.Labels(await s.JobAsync(await RequestActor.ActorAsync(ctx), r, ct)),
                "application/pdf", "labels.pdf"));
        // Returns the same JobAsync result that "/labels.pdf" renders, so a client can show the
        // job and then ask for the file, with identical input producing the same layout.
        api.MapPost("/labels", async (HttpContext ctx, PriveLio.Application.Catalog.LabelService s, LabelRequest r, CancellationToken ct) =>
            await s.JobAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // a label as it would print, for drawing on screen
        api.MapPost("/labels/preview", async (HttpContext ctx, PriveLio.Application.Catalog.LabelService s, LabelPreviewRequest r, CancellationToken ct) =>
            await s.PreviewAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // the cloud sync's inbound half (12.18): changes from the other PCs, and resolving one
        api.MapGet("/cloud/changes", async (HttpContext ctx, PriveLio.Application.Sync.CloudChangeService s, string? status, int? take, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), status, take ?? 100, ct));
        // Resolves one inbound change by GUID with a ResolveChangeRequest. The list above defaults
        // take to 100 when it is absent.
        api.MapPost("/cloud/changes/{id:guid}/resolve", async (HttpContext ctx, PriveLio.Application.Sync.CloudChangeService s, Guid id, ResolveChangeRequest r, CancellationToken ct) =>
            await s.ResolveAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // branch transfers between businesses (15.9)
        api.MapGet("/branch-transfers/branches", async (HttpContext ctx, BranchTransferService s, CancellationToken ct) =>
            await s.BranchesAsync(await RequestActor.ActorAsync(ctx), ct));
        // Dispatches a transfer to another business. The branches it can go to come from the route
        // just above.
        api.MapPost("/branch-transfers", async (HttpContext ctx, BranchTransferService s, DispatchBranchTransferRequest r, CancellationToken ct) =>
            await s.DispatchAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // The transfers this business has sent. The ones it received are on "/incoming".
        api.MapGet("/branch-transfers", async (HttpContext ctx, BranchTransferService s, CancellationToken ct) =>
            await s.SentAsync(await RequestActor.ActorAsync(ctx), ct));
        // the ones the other business sent you
        api.MapGet("/branch-transfers/incoming", async (HttpContext ctx, BranchTransferService s, bool? all, CancellationToken ct) =>
            await s.IncomingAsync(await RequestActor.ActorAsync(ctx), all == true, ct));
        // Receiving is done against the incoming transfer's id with a
        // ReceiveBranchTransferRequest, so what arrives can be recorded against what was
        // dispatched.
        api.MapPost("/branch-transfers/incoming/{id:guid}/receive", async (HttpContext ctx, BranchTransferService s, Guid id, ReceiveBranchTransferRequest r, CancellationToken ct) =>
            await s.ReceiveAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // where stock sits and the moves between those places (12.15)
        api.MapGet("/locations", async (HttpContext ctx, PriveLio.Application.Trade.TransferService s, CancellationToken ct) =>
            await s.LocationsAsync(await RequestActor.ActorAsync(ctx), ct));
        // Adds a location that stock can sit in, through TransferService.
        api.MapPost("/locations", async (HttpContext ctx, PriveLio.Application.Trade.TransferService s, AddLocationRequest r, CancellationToken ct) =>
            await s.AddLocationAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Posts a move of stock between locations.
        api.MapPost("/transfers", async (HttpContext ctx, PriveLio.Application.Trade.TransferService s, PostTransferRequest r, CancellationToken ct) =>
            await s.PostAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Lists transfers with no paging or filter.
        api.MapGet("/transfers", async (HttpContext ctx, PriveLio.Application.Trade.TransferService s, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));

        // purchase orders (12.16)
        api.MapPost("/purchase-orders", async (HttpContext ctx, PurchaseOrderService s, CreatePurchaseOrderRequest r, CancellationToken ct) =>
            await s.CreateAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Both filters are optional and are passed through as given.
        api.MapGet("/purchase-orders", async (HttpContext ctx, PurchaseOrderService s, string? status, Guid? supplierId, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), status, supplierId, ct));
        // One purchase order by GUID.
        api.MapGet("/purchase-orders/{id:guid}", async (HttpContext ctx, PurchaseOrderService s, Guid id, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // Closing takes a ClosePurchaseOrderRequest body along with the id.
        api.MapPost("/purchase-orders/{id:guid}/close", async (HttpContext ctx, PurchaseOrderService s, Guid id, ClosePurchaseOrderRequest r, CancellationToken ct) =>
            await s.CloseAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // the return of stock to a supplier (12.16), and the credit notes against a return
        api.MapGet("/supplier-returns/candidate", async (HttpContext ctx, SupplierReturnService s, Guid supplierId, Guid productId, Guid unitId, Guid? receiptId, CancellationToken ct) =>
            await s.CandidateAsync(await RequestActor.ActorAsync(ctx), supplierId, productId, unitId, ct, receiptId));
        // Posts a return to a supplier. The candidate route above needs supplierId, productId and
        // unitId, which are non-nullable and so required, while receiptId is optional and goes
        // after the token.
        api.MapPost("/supplier-returns", async (HttpContext ctx, SupplierReturnService s, PostSupplierReturnRequest r, CancellationToken ct) =>
            await s.PostAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Supplier returns, filtered by optional status and supplier.
        api.MapGet("/supplier-returns", async (HttpContext ctx, SupplierReturnService s, string? status, Guid? supplierId, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), status, supplierId, ct));
        // One supplier return by GUID.
        api.MapGet("/supplier-returns/{id:guid}", async (HttpContext ctx, SupplierReturnService s, Guid id, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // Credit notes are posted under a return's id, so each credit is tied to that return.
        api.MapPost("/supplier-returns/{id:guid}/credit-notes", async (HttpContext ctx, SupplierReturnService s, Guid id, PostSupplierCreditRequest r, CancellationToken ct) =>
            await s.CreditAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // one supplier's card
        api.MapGet("/suppliers/{id:guid}", async (HttpContext ctx, PriveLio.Application.Parties.PartyService s, Guid id, CancellationToken ct) =>
            await s.GetSupplierAsync(await RequestActor.ActorAsync(ctx), id, ct));

        // customer orders (12.9)
        api.MapPost("/orders", async (HttpContext ctx, PriveLio.Application.Trade.OrderService s, CreateOrderRequest r, CancellationToken ct) =>
            await s.CreateAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Customer orders, filtered by optional status and customer.
        api.MapGet("/orders", async (HttpContext ctx, PriveLio.Application.Trade.OrderService s, string? status, Guid? customerId, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), status, customerId, ct));
        // One order by GUID.
        api.MapGet("/orders/{id:guid}", async (HttpContext ctx, PriveLio.Application.Trade.OrderService s, Guid id, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // Reserving takes a ReserveOrderRequest body for the order in the route.
        api.MapPost("/orders/{id:guid}/reserve", async (HttpContext ctx, PriveLio.Application.Trade.OrderService s, Guid id, ReserveOrderRequest r, CancellationToken ct) =>
            await s.ReserveAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // Deliveries are a plural sub-resource posted under the order, with a DeliverOrderRequest
        // body on each call.
        api.MapPost("/orders/{id:guid}/deliveries", async (HttpContext ctx, PriveLio.Application.Trade.OrderService s, Guid id, DeliverOrderRequest r, CancellationToken ct) =>
            await s.DeliverAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // Cancelling carries a CancelOrderRequest body.
        api.MapPost("/orders/{id:guid}/cancel", async (HttpContext ctx, PriveLio.Application.Trade.OrderService s, Guid id, CancelOrderRequest r, CancellationToken ct) =>
            await s.CancelAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // customer returns (12.10)
        api.MapPost("/returns", async (HttpContext ctx, PriveLio.Application.Trade.ReturnService s, PostReturnRequest r, CancellationToken ct) =>
            await s.PostAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // One customer return by GUID. Returns are posted on the route above.
        api.MapGet("/returns/{id:guid}", async (HttpContext ctx, PriveLio.Application.Trade.ReturnService s, Guid id, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));

        // cashier shifts and cash reconciliation (12.10): open one, the counter's current one, the
        // list and detail, the report, and the close
        api.MapPost("/shifts", async (HttpContext ctx, PriveLio.Application.Operations.ShiftService s, OpenShiftRequest r, CancellationToken ct) =>
            await s.OpenAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // counterId is non-nullable, so a request without it is rejected during binding and
        // CurrentAsync always gets a counter.
        api.MapGet("/shifts/current", async (HttpContext ctx, PriveLio.Application.Operations.ShiftService s, Guid counterId, CancellationToken ct) =>
        {
            // Passes the counter's id to find the shift that is open on it now.
            var current = await s.CurrentAsync(await RequestActor.ActorAsync(ctx), counterId, ct);
            // When the counter has no current shift the response is an empty 204 instead of a 200
            // with a null body, so clients must test for 204 rather than parse a body.
            return current is not null ? Results.Ok(current) : Results.NoContent();
        });
        // Shifts, with every filter optional and paging defaulting to page 1 of 50.
        api.MapGet("/shifts", async (HttpContext ctx, PriveLio.Application.Operations.ShiftService s, DateOnly? from, DateOnly? to, Guid? counterId, string? status, int? page, int? pageSize, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), from, to, counterId, status, page ?? 1, pageSize ?? 50, ct));
        // One shift's detail, while the route below returns its report.
        api.MapGet("/shifts/{id:guid}", async (HttpContext ctx, PriveLio.Application.Operations.ShiftService s, Guid id, CancellationToken ct) =>
            await s.DetailAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // The report for a shift is a separate read from its detail.
        api.MapGet("/shifts/{id:guid}/report", async (HttpContext ctx, PriveLio.Application.Operations.ShiftService s, Guid id, CancellationToken ct) =>
            await s.ReportAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // Closing a shift posts a CloseShiftRequest against its id.
        api.MapPost("/shifts/{id:guid}/close", async (HttpContext ctx, PriveLio.Application.Operations.ShiftService s, Guid id, CloseShiftRequest r, CancellationToken ct) =>
            await s.CloseAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // stock balances, paged and filtered, and one product's movements
        api.MapGet("/stock", async (HttpContext ctx, PriveLio.Application.Reporting.ReportService s, string? q,
            int? page, int? pageSize, string? kind, Guid? brandId, string? category, bool? loose, string? status,
            string? stock, Guid? locationId, CancellationToken ct) =>
            await s.StockAsync(await RequestActor.ActorAsync(ctx), q, page ?? 1,
                pageSize ?? 100, ct,
                StockPagesEndpoints.Filter(kind, brandId, category, loose, status, stock, locationId, null)));
        // Unlike the "/stock" list above, which defaults pageSize to 100 and passes null for the
        // review filter, this reads one product's movements, defaulting take to 200.
        api.MapGet("/stock/{productId:guid}/movements", async (HttpContext ctx, PriveLio.Application.Reporting.ReportService s, Guid productId, int? take, CancellationToken ct) =>
            await s.MovementsAsync(await RequestActor.ActorAsync(ctx), productId, take ?? 200, ct));

        // every stock movement in a range, paged
        api.MapGet("/stock/movements", async (HttpContext ctx, PriveLio.Application.Reporting.ReportService s,
            DateOnly? from, DateOnly? to, string? type, Guid? productId, Guid? locationId, Guid? staffId,
            int? page, int? pageSize, CancellationToken ct) =>
            await s.StockMovementsAsync(await RequestActor.ActorAsync(ctx), from, to, type, productId, locationId, staffId,
                page ?? 1, pageSize ?? 100, ct));

        // the trial balance, and the journal its balances are summed from
        api.MapGet("/accounting/trial-balance", async (HttpContext ctx, PriveLio.Application.Reporting.ReportService s, DateOnly? asOf, CancellationToken ct) =>
            await s.TrialBalanceAsync(await RequestActor.ActorAsync(ctx), asOf, ct));
        // The journal pages default to page 1 of 50, and both dates are optional, so a call with
        // nothing set leaves the range to JournalAsync.
        api.MapGet("/accounting/journal", async (HttpContext ctx, PriveLio.Application.Reporting.ReportService s, DateOnly? from, DateOnly? to, int? page, int? pageSize, CancellationToken ct) =>
            await s.JournalAsync(await RequestActor.ActorAsync(ctx), from, to, page ?? 1,
                pageSize ?? 50, ct));
        // what suppliers hold as advances and what an employee has taken against a salary (12.5)
        api.MapGet("/reports/advances", async (HttpContext ctx, PriveLio.Application.Reporting.ReportService s, DateOnly? asOf, CancellationToken ct) =>
            await s.AdvancesAsync(await RequestActor.ActorAsync(ctx), asOf, ct));

        // the end-of-day sales report (12.5), and its PDF
        api.MapGet("/reports/daily-sales", async (HttpContext ctx, PriveLio.Application.Reporting.ReportService s, DateOnly? date, CancellationToken ct) =>
            await s.DailySalesAsync(await RequestActor.ActorAsync(ctx), date, ct));
        // The PDF reads the same DailySalesAsync report as the JSON route above, so the two cannot
        // disagree for the same date.
        api.MapGet("/reports/daily-sales.pdf", async (HttpContext ctx, PriveLio.Application.Reporting.ReportService s,
            PriveLio.Application.Identity.StoreInfoService store, DateOnly? date, CancellationToken ct) =>
        {
            // A missing date is passed as null. The report comes back with the date it actually
            // covers, and that date is used for the file name.
            var report = await s.DailySalesAsync(await RequestActor.ActorAsync(ctx), date, ct);
            // Store info is read without an actor, as in the invoice route.
            var info = await store.GetAsync(ct);
            // The file name uses report.Date, not the query value, so a request with no date still
            // gets a dated name such as "daily-sales-2025-01-31.pdf".
            return Results.File(PriveLio.Printing.Pdf.DailySales(report, info), "application/pdf",
                $"daily-sales-{report.Date:yyyy-MM-dd}.pdf");
        });

        // staff, counters, and stock adjustments (12.8)
        api.MapGet("/staff", async (HttpContext ctx, StaffService s, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));
        // Creates a staff member from CreateStaffRequest.
        api.MapPost("/staff", async (HttpContext ctx, StaffService s, CreateStaffRequest r, CancellationToken ct) =>
            await s.CreateAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Updates a staff member, and the password has its own route below.
        api.MapPut("/staff/{id:guid}", async (HttpContext ctx, StaffService s, Guid id, UpdateStaffRequest r, CancellationToken ct) =>
            await s.UpdateAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // The password reset sits apart from the update so it can take its own request type.
        api.MapPost("/staff/{id:guid}/password", async (HttpContext ctx, StaffService s, Guid id, ResetPasswordRequest r, CancellationToken ct) =>
        {
            // ResetPasswordAsync returns nothing.
            await s.ResetPasswordAsync(await RequestActor.ActorAsync(ctx), id, r, ct);
            // So the 204 is produced here.
            return Results.NoContent();
        });
        // Counters listed through CounterService.
        api.MapGet("/counters", async (HttpContext ctx, CounterService s, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));
        // Adds a counter.
        api.MapPost("/counters", async (HttpContext ctx, CounterService s, AddCounterRequest r, CancellationToken ct) =>
            await s.AddAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Updates the counter named by the route id.
        api.MapPut("/counters/{id:guid}", async (HttpContext ctx, CounterService s, Guid id, UpdateCounterRequest r, CancellationToken ct) =>
            await s.UpdateAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // Posts a stock adjustment. The list below defaults take to 50 and passes its optional
        // filters after the token, in ListAsync's parameter order.
        api.MapPost("/stock/adjustments", async (HttpContext ctx, PriveLio.Application.Trade.StockAdjustmentService s, PostStockAdjustmentRequest r, CancellationToken ct) =>
            await s.PostAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // filtered by a date range, the kind of adjustment, and its status
        api.MapGet("/stock/adjustments", async (HttpContext ctx, PriveLio.Application.Trade.StockAdjustmentService s, int? take,
                DateOnly? from, DateOnly? to, string? kind, string? status, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), take ?? 50, ct, from, to, kind, status));
        // One adjustment's detail by GUID.
        api.MapGet("/stock/adjustments/{id:guid}", async (HttpContext ctx, PriveLio.Application.Trade.StockAdjustmentService s, Guid id, CancellationToken ct) =>
            await s.DetailAsync(await RequestActor.ActorAsync(ctx), id, ct));

        // payments (12.11): what the retailer receives from, and pays out to, a customer or a supplier
        api.MapPost("/payments", async (HttpContext ctx, PriveLio.Application.Parties.PartyPaymentService s, PostPartyPaymentRequest r, CancellationToken ct) =>
            await s.PostAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // One payment by GUID. Payments are posted on the route above.
        api.MapGet("/payments/{id:guid}", async (HttpContext ctx, PriveLio.Application.Parties.PartyPaymentService s, Guid id, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));

        // opening balances (12.14): what a customer or a supplier owes the moment a khata begins
        api.MapPost("/opening-balances", async (HttpContext ctx, PriveLio.Application.Parties.OpeningBalanceService s, PostOpeningBalanceRequest r, CancellationToken ct) =>
            await s.PostAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // a customer's statement (12.14)
        api.MapGet("/customers/{id:guid}/statement", async (HttpContext ctx, PriveLio.Application.Parties.PartyPaymentService s, Guid id, DateOnly? from, DateOnly? to, bool? items, CancellationToken ct) =>
            await s.StatementAsync(await RequestActor.ActorAsync(ctx), PartyTypeDto.Customer, id, from, to, ct, items ?? false));

        // a supplier's statement: the same statement, read the other way round
        api.MapGet("/suppliers/{id:guid}/statement", async (HttpContext ctx, PriveLio.Application.Parties.PartyPaymentService s, Guid id, DateOnly? from, DateOnly? to, bool? items, CancellationToken ct) =>
            await s.StatementAsync(await RequestActor.ActorAsync(ctx), PartyTypeDto.Supplier, id, from, to, ct, items ?? false));

        // print jobs, queued for a till to print
        api.MapPost("/print-jobs", async (HttpContext ctx, PriveLio.Application.Operations.PrintJobService s, CreatePrintJobRequest r, CancellationToken ct) =>
            await s.CreateAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // PATCH, not PUT: an UpdatePrintJobRequest changes one job by id, for example when a till
        // reports on a job it picked up.
        api.MapPatch("/print-jobs/{id:guid}", async (HttpContext ctx, PriveLio.Application.Operations.PrintJobService s, Guid id, UpdatePrintJobRequest r, CancellationToken ct) =>
            await s.UpdateAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // import / migration (12.19): a file is inspected, its rows previewed without writing, and
        // then imported. The uploads carry a request-size limit above the asp.net default.
        var importUploadLimit = new Microsoft.AspNetCore.Mvc.RequestSizeLimitAttribute(120000000);
        // The size limit is one RequestSizeLimitAttribute instance, 120,000,000 bytes, shared by
        // inspect, preview and start, so all three accept the same largest file.
        api.MapPost("/imports/inspect", async (HttpContext ctx, PriveLio.Application.Imports.ImportService s, InspectImportRequest r, CancellationToken ct) =>
            await s.InspectAsync(await RequestActor.ActorAsync(ctx), r, ct)).WithMetadata(importUploadLimit);
        // Preview carries the same upload limit as inspect.
        api.MapPost("/imports/preview", async (HttpContext ctx, PriveLio.Application.Imports.ImportService s, PreviewImportRequest r, CancellationToken ct) =>
            await s.PreviewAsync(await RequestActor.ActorAsync(ctx), r, ct)).WithMetadata(importUploadLimit);
        // Starting the import uses the same limit, since the file may be sent again here.
        api.MapPost("/imports", async (HttpContext ctx, PriveLio.Application.Imports.ImportService s, StartImportRequest r, CancellationToken ct) =>
            await s.StartAsync(await RequestActor.ActorAsync(ctx), r, ct)).WithMetadata(importUploadLimit);
        // Import history defaults take to 20.
        api.MapGet("/imports", async (HttpContext ctx, PriveLio.Application.Imports.ImportService s, int? take, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), take ?? 20, ct));
        // One import by GUID.
        api.MapGet("/imports/{id:guid}", async (HttpContext ctx, PriveLio.Application.Imports.ImportService s, Guid id, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));

        // terminals - pairing codes, enrolment, listing and revocation
        api.MapPost("/terminals/pairing-codes", async (HttpContext ctx, TerminalService s, CancellationToken ct) =>
            await s.IssueCodeAsync(await RequestActor.ActorAsync(ctx), ct));
        // Enrolment resolves no actor. The till has no session yet, and everything EnrollAsync
        // gets comes from the body, the certificate fingerprint and the remote address.
        api.MapPost("/terminals/enroll", async (HttpContext ctx, TerminalService s, ILanEndpoint lan, EnrollTerminalRequest r, CancellationToken ct) =>
        {
            // The fingerprint is null on a plain-HTTP request even when the LAN endpoint has one,
            // and also on HTTPS when the LAN endpoint reports none. Both cases lead to the throw
            // below.
            var lanFingerprint = ctx.Request.IsHttps ? lan.Status.Fingerprint : null;
            // Refusing here means a till never enrols without a fingerprint to pin.
            if (lanFingerprint is null)
                throw new DomainException("terminals.https_required", "Tills pair over the store server's HTTPS LAN address.");
            // the certificate this connection was served, where the connection recorded one
            var fingerprint = ctx.Features.Get<IConnectionItemsFeature>()?.Items
                .TryGetValue("PriveLio.LanFingerprint", out var held) == true
                ? held as string ?? lanFingerprint
                : lanFingerprint;
            // The fingerprint above is the connection's own when its items hold the key as a
            // string. If they hold a non-string under the key, lack the key, or the feature is
            // missing (then the ?. chain yields null and "== true" is false), it falls back to
            // lanFingerprint. The remote IP is normalised before EnrollAsync sees it.
            return await s.EnrollAsync(r, fingerprint, ct, LanEndpoint.Normalize(ctx.Connection.RemoteIpAddress));
        });
        // Lists terminals for the caller's actor. Issuing codes and revoking are separate routes.
        api.MapGet("/terminals", async (HttpContext ctx, TerminalService s, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), ct));

        // keeping the tills current - a till asks the store PC what it offers, and is handed the installer
        api.MapGet("/terminals/update", async (UpdateService s, CancellationToken ct) => await s.TillOfferAsync(ct));
        // The installer download needs no actor, so a till can update before it logs in.
        api.MapGet("/terminals/update/installer", async (UpdateService s, CancellationToken ct) =>
        {
            // The throw expression runs only when TillInstallerFileAsync returns null. Then
            // TillOfferAsync is called a second time just for its Unavailable text, and if that is
            // null too the fixed message is used.
            var (path, installer) = await s.TillInstallerFileAsync(ct)
                ?? throw new DomainException("terminals.no_installer",
                       (await s.TillOfferAsync(ct)).Unavailable ?? "The store PC has no installer to give.");
            // Range processing lets the framework answer Range requests with partial content, so
            // an interrupted download can resume instead of starting over.
            return Results.File(path, "application/octet-stream", installer.FileName,
                enableRangeProcessing: true);
        });
        // the store server's LAN certificate, as a till reads and confirms it
        api.MapGet("/terminals/certificate", (TerminalService s) => s.Certificates());
        // No actor is resolved. A device id is what this route requires instead.
        api.MapPost("/terminals/certificate/ack", async (HttpContext ctx, TerminalService s, AcknowledgeCertificateRequest r, CancellationToken ct) =>
        {
            // A request without a device id is refused with "terminals.not_a_till" before the
            // service is called.
            var device = RequestActor.DeviceId(ctx)
                ?? throw new DomainException("terminals.not_a_till", "Only a till on another PC confirms a certificate.");
            // The device id and the normalised remote address identify which till confirms which
            // certificate.
            return await s.ConfirmCertificateAsync(device, LanEndpoint.Normalize(ctx.Connection.RemoteIpAddress), r, ct);
        });
        // Rotation, unlike the read and acknowledgement above, needs a resolved actor.
        api.MapPost("/terminals/certificate/rotate", async (HttpContext ctx, TerminalService s, CancellationToken ct) =>
            await s.RotateCertificateAsync(await RequestActor.ActorAsync(ctx), ct));
        // Revoking a terminal returns nothing.
        api.MapPost("/terminals/{id:guid}/revoke", async (HttpContext ctx, TerminalService s, Guid id, CancellationToken ct) =>
        {
            // The actor is passed so RevokeAsync knows who revoked.
            await s.RevokeAsync(await RequestActor.ActorAsync(ctx), id, ct);
            // So the 204 is built here.
            return Results.NoContent();
        });

        // licence (12.6)
        api.MapGet("/licence", async (HttpContext ctx, LicenceService s, CancellationToken ct) =>
        {
            await RequestActor.ActorAsync(ctx); // the licence is store-wide, so any session may read it
            return await s.StatusAsync(ct);
        });
        api.MapPost("/licence/refresh", async (HttpContext ctx, LicenceService s, CancellationToken ct) =>
        {
            (await RequestActor.ActorAsync(ctx)).Require("store.configure");
            // Refreshing, unlike reading, demands the "store.configure" permission on the actor,
            // and RefreshAsync runs only after that check passes.
            return await s.RefreshAsync(ct);
        });

        // updates of the store PC
        api.MapGet("/system/updates", async (HttpContext ctx, UpdateService s, CancellationToken ct) =>
            await s.StatusAsync(await RequestActor.ActorAsync(ctx), ct));
        // The store PC's own update settings, separate from the till offer routes under
        // "/terminals/update".
        api.MapPut("/system/updates/settings", async (HttpContext ctx, UpdateService s, SaveUpdateSettingsRequest r, CancellationToken ct) =>
            await s.SaveSettingsAsync(await RequestActor.ActorAsync(ctx), r, ct));
        // Check runs synchronously and returns its result.
        api.MapPost("/system/updates/check", async (HttpContext ctx, UpdateService s, CancellationToken ct) =>
            await s.CheckAsync(await RequestActor.ActorAsync(ctx), ct));
        // Download and install each return 202 with the service's result and no Location header,
        // so a client follows progress through the status GET above.
        api.MapPost("/system/updates/download", async (HttpContext ctx, UpdateService s, CancellationToken ct) =>
            Results.Accepted((string?)null, await s.StartDownloadAsync(await RequestActor.ActorAsync(ctx), ct)));
        // Install follows the same 202 pattern as download.
        api.MapPost("/system/updates/install", async (HttpContext ctx, UpdateService s, CancellationToken ct) =>
            Results.Accepted((string?)null, await s.InstallAsync(await RequestActor.ActorAsync(ctx), ct)));

        // cloud sync (12.18): ties this store to a cloud account, syncs, and reports its outbox
        api.MapGet("/cloud", async (HttpContext ctx, PriveLio.Application.Sync.CloudSyncService s, CancellationToken ct) =>
        {
            // The actor is awaited but not passed, so StatusAsync answers the same for any
            // session.
            await RequestActor.ActorAsync(ctx);
            // Status of the store's cloud link.
            return await s.StatusAsync(ct);
        });
        // Pairing needs both the sync service and the licence service, because the licence refresh
        // follows the pairing.
        api.MapPost("/cloud/pair", async (HttpContext ctx, PriveLio.Application.Sync.CloudSyncService s, PriveLio.Application.Licensing.LicenceService licence, PairStoreRequest r, CancellationToken ct) =>
        {
            // Pairing runs first. If it throws, the licence refresh and the status read below
            // never run.
            await s.PairAsync(await RequestActor.ActorAsync(ctx), r, ct);
            await licence.RefreshAsync(ct); // paired just now, so its licences are fetched again
            // Status is read last, so the response reflects the new pairing and the refreshed
            // licence.
            return await s.StatusAsync(ct);
        });
        // Like the status read, syncing checks the actor but runs without it.
        api.MapPost("/cloud/sync", async (HttpContext ctx, PriveLio.Application.Sync.CloudSyncService s, CancellationToken ct) =>
        {
            // The actor is awaited and discarded before the sync.
            await RequestActor.ActorAsync(ctx);
            // One sync pass, with its result returned.
            return await s.SyncOnceAsync(ct);
        });
        // Outbox events, optionally filtered by status, with take defaulting to 100.
        api.MapGet("/cloud/events", async (HttpContext ctx, PriveLio.Application.Sync.CloudSyncService s, string? status, int? take, CancellationToken ct) =>
            await s.EventsAsync(await RequestActor.ActorAsync(ctx), status, take ?? 100, ct));

        // the rest of the surface, mapped by its own files
        OverviewEndpoints.MapOverviewApi(api);
        // Each of these registers its routes on the same "api" group, so they share the "/api/v1"
        // prefix and nothing more from this method.
        AccountsEndpoints.MapAccountsApi(api);
        // StockPagesEndpoints also provides the Filter that the "/products" and "/stock" lists
        // above use, so its pages and those lists read filters the same way.
        StockPagesEndpoints.MapStockPagesApi(api);
        // Adds the account routes under the prefix.
        AccountEndpoints.MapAccountApi(api);
        // Adds the crash report routes.
        CrashReportEndpoints.MapCrashReportsApi(api);
        // Adds the back-office routes.
        BackOfficeEndpoints.MapBackOfficeApi(api);
        // Adds the payment routes, which are separate from the "/payments" routes mapped above.
        PaymentEndpoints.MapPaymentApi(api);
        // Adds the gateway settlement routes.
        GatewaySettlementEndpoints.MapGatewaySettlementApi(api);
        // Adds the held bill routes.
        HeldBillEndpoints.MapHeldBillApi(api);
        // Adds the settings routes mapped outside this method.
        SettingsEndpoints.MapSettingsApi(api);
        // Adds the cloud backup resend routes.
        CloudBackupResendEndpoints.MapCloudBackupResendApi(api);
        // Adds the khata routes.
        KhataEndpoints.MapKhataApi(api);
        // Finishing a restore is mapped by its own class, next to the upload, preview, restore and
        // status routes above.
        RestoreFinishEndpoints.MapRestoreFinishApi(api);
        // Adds the owner cash correction routes.
        OwnerCashCorrectionEndpoints.MapOwnerCashCorrectionApi(api);
        // Adds the billing scale routes, the last registration in MapStoreApi.
        BillingScaleEndpoints.MapBillingScaleApi(api);
    }
}
