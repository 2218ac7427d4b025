/*
 * Registers the back-office routes on a route group: the draft work queue, voids of purchases,
 * stock adjustments and expenses, purchase later charges, and a supplier account statement served
 * as data, PDF or CSV. Each handler resolves the acting user with RequestActor.ActorAsync and
 * hands it to an injected service, along with route, query and body values. The PDF and CSV
 * handlers work in a fixed order. They load the store info, merge the query options over the
 * store's statement defaults through Options, fetch the statement and build a report, then name
 * the download with FileName.
 */
using PriveLio.Application.Operations;
using PriveLio.Application.Trade;
using Microsoft.AspNetCore.Http.HttpResults;

namespace PriveLio.StoreHost;

internal static class BackOfficeEndpoints
{
    /// <summary>
    /// An extension on RouteGroupBuilder, so every path here is relative to the group's prefix and
    /// shares whatever the caller configured on that group.
    /// </summary>
    public static void MapBackOfficeApi(this RouteGroupBuilder api)
    {
        // Drafts/Work queue.
        api.MapGet("/drafts", async (HttpContext ctx, DraftService s, string? kind, Guid? supplierId, CancellationToken ct) => await s.ListAsync(await RequestActor.ActorAsync(ctx), kind, supplierId, ct));
        api.MapGet("/drafts/{id:guid}", async (HttpContext ctx, DraftService s, Guid id, CancellationToken ct) => await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // The draft id comes from the route and the SaveDraftRequest comes from the JSON body;
        // both go to SaveAsync together.
        api.MapPut("/drafts/{id:guid}", async (HttpContext ctx, DraftService s, Guid id, Contracts.V1.SaveDraftRequest r, CancellationToken ct) => await s.SaveAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // version is an optional query value passed through as given, null when absent. The
        // service result is discarded and the route always answers 204 No Content when DeleteAsync
        // returns.
        api.MapDelete("/drafts/{id:guid}", async (HttpContext ctx, DraftService s, Guid id, int? version, CancellationToken ct) => { await s.DeleteAsync(await RequestActor.ActorAsync(ctx), id, version, ct); return Results.NoContent(); });

        // Void / reverse.
        api.MapPost("/purchases/{id:guid}/void", async (HttpContext ctx, DocumentVoidService s, Guid id, Contracts.V1.VoidDocumentRequest r, CancellationToken ct) => await s.VoidPurchaseAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // Preview and post take the same PostLaterChargeRequest on the same purchase path. One
        // calls PreviewAsync, the other PostAsync.
        api.MapPost("/purchases/{id:guid}/later-charges/preview", async (HttpContext ctx, LaterChargeService s, Guid id, Contracts.V1.PostLaterChargeRequest r, CancellationToken ct) => await s.PreviewAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        api.MapPost("/purchases/{id:guid}/later-charges", async (HttpContext ctx, LaterChargeService s, Guid id, Contracts.V1.PostLaterChargeRequest r, CancellationToken ct) => await s.PostAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // Once posted, a later charge is addressed by its own id under /purchase-later-charges
        // rather than under its purchase.
        api.MapGet("/purchase-later-charges/{id:guid}", async (HttpContext ctx, LaterChargeService s, Guid id, CancellationToken ct) => await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct));
        api.MapPost("/purchase-later-charges/{id:guid}/void", async (HttpContext ctx, LaterChargeService s, Guid id, Contracts.V1.VoidDocumentRequest r, CancellationToken ct) => await s.VoidAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        // Stock adjustments and expenses are voided through the same DocumentVoidService as
        // purchases, each through its own method, with the shared VoidDocumentRequest body.
        api.MapPost("/stock/adjustments/{id:guid}/void", async (HttpContext ctx, DocumentVoidService s, Guid id, Contracts.V1.VoidDocumentRequest r, CancellationToken ct) => await s.VoidStockAdjustmentAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        api.MapPost("/expenses/{id:guid}/void", async (HttpContext ctx, DocumentVoidService s, Guid id, Contracts.V1.VoidDocumentRequest r, CancellationToken ct) => await s.VoidExpenseAsync(await RequestActor.ActorAsync(ctx), id, r, ct));

        // Statement, live and as a PDF or CSV.
        api.MapGet("/suppliers/{id:guid}/account-statement", async (HttpContext ctx, Application.Parties.SupplierStatementService s, Guid id, DateOnly? from, DateOnly? to, bool? items, CancellationToken ct) => await s.StatementAsync(await RequestActor.ActorAsync(ctx), id, from, to, ct, items ?? false));
        // Store info is loaded first because Options needs the store's statement defaults, and the
        // PDF layout and DocumentWords need it as well.
        api.MapGet("/suppliers/{id:guid}/account-statement.pdf", async (HttpContext ctx, Application.Parties.SupplierStatementService s, Application.Identity.StoreInfoService store, Guid id, DateOnly? from, DateOnly? to, string? detail, string? show, bool? items, CancellationToken ct) =>
        {
            var info = await store.GetAsync(ct);
            var options = Options(info, detail, show, items);
            // The items flag sent to StatementAsync comes from the merged options. When the query
            // has no items value, this route therefore uses the store default, while the live
            // route above uses false.
            var statement = await s.StatementAsync(await RequestActor.ActorAsync(ctx), id, from, to, ct, options.Items);
            var report = Printing.SupplierStatementReport.Build(statement, options, Printing.DocumentWords.For(info));
            // FileName turns the supplier name into a filename-friendly form for the download.
            return Results.File(Printing.Pdf.Report(report, info), "application/pdf", FileName(statement, "pdf"));
        });
        api.MapGet("/suppliers/{id:guid}/account-statement.csv", async (HttpContext ctx, Application.Parties.SupplierStatementService s, Application.Identity.StoreInfoService store, Guid id, DateOnly? from, DateOnly? to, string? detail, string? show, bool? items, string? headings, CancellationToken ct) =>
        {
            var info = await store.GetAsync(ct);
            var options = Options(info, detail, show, items);
            var statement = await s.StatementAsync(await RequestActor.ActorAsync(ctx), id, from, to, ct, options.Items);
            // A non-empty headings query value chooses the report words. Otherwise they come from
            // the store info.
            var words = headings is { Length: > 0 } ? Printing.DocumentWords.ForReports(headings) : Printing.DocumentWords.ForReports(info);
            // The words reach the report only when HasUrdu is true; otherwise null is passed.
            var report = Printing.SupplierStatementReport.Build(statement, options, words.HasUrdu ? words : null);
            // The UTF-8 byte order mark is placed before the CSV bytes, which marks the file as
            // UTF-8 for readers that look for one.
            var bytes = System.Text.Encoding.UTF8.GetPreamble()
                .Concat(System.Text.Encoding.UTF8.GetBytes(Printing.ReportCsv.Write(report))).ToArray();
            return Results.File(bytes, "text/csv; charset=utf-8", FileName(statement, "csv"));
        });
    }

    /// <summary>
    /// Starts from the store's statement settings, or StatementSettingsDto.Default when the store
    /// has none. It checks detail and show against their allowed choices and gathers every failure
    /// before throwing, so a request with detail=x and show=y gets one DomainException
    /// "validation.failed" carrying both keys. Null query values keep the defaults, and `with`
    /// returns a copy with only Detail, Show and Items replaced.
    /// </summary>
    private static Contracts.V1.StatementOptions Options(Contracts.V1.StoreInfoDto store, string? detail, string? show, bool? items)
    {
        var defaults = (store.Statements ?? Contracts.V1.StatementSettingsDto.Default).Options();
        var failures = new Dictionary<string, object?>();
        if (detail is not null && !Contracts.V1.StatementSettingsDto.DetailChoices.Contains(detail)) failures["detail"] = "Use lines or bills.";
        if (show is not null && !Contracts.V1.StatementSettingsDto.ShowChoices.Contains(show)) failures["show"] = "Use all or unpaid.";
        if (failures.Count > 0) throw new Domain.Common.DomainException("validation.failed", "Please correct the highlighted fields.", failures);
        return defaults with { Detail = detail ?? defaults.Detail, Show = show ?? defaults.Show, Items = items ?? defaults.Items };
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes '-', then leading and trailing dashes
    /// are trimmed. For example, "A &amp; B Traders" gives "Statement-A---B-Traders.pdf". A name
    /// with no letters or digits trims to empty and falls back to "Statement-supplier.csv".
    /// </summary>
    private static string FileName(Contracts.V1.SupplierStatementDto s, string extension)
    {
        var name = new string(s.SupplierName.Select(c => char.IsLetterOrDigit(c) ? c : '-').ToArray()).Trim('-');
        return $"Statement-{(name.Length > 0 ? name : "supplier")}.{extension}";
    }
}
