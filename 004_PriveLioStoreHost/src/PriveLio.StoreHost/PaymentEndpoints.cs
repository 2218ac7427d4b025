/*
 * Maps the online-payment routes for gateway settings and payment intents, and defines a hosted
 * worker that keeps open intents up to date. Each route resolves the request's actor first, then
 * delegates to PaymentGatewaySettingsService or PaymentIntentService. The worker runs a loop that
 * waits two seconds, creates a fresh DI scope and asks PaymentIntentService to refresh open
 * intents. A failed pass is logged and recorded, and the loop continues with the next pass.
 */
using PriveLio.Contracts.V1;

namespace PriveLio.StoreHost;

/// <summary>The online-payment API: gateway settings and payment intents.</summary>
internal static class PaymentEndpoints
{
    public static void MapPaymentApi(this RouteGroupBuilder api)
    {
        api.MapGet("/settings/payment-gateways", async (HttpContext ctx, Application.Payments.PaymentGatewaySettingsService s, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), ct));
        api.MapPut("/settings/payment-gateways", async (HttpContext ctx, Application.Payments.PaymentGatewaySettingsService s, SavePaymentGatewaySettingsRequest r, CancellationToken ct) =>
            await s.SaveAsync(await RequestActor.ActorAsync(ctx), r, ct));
        api.MapPost("/settings/payment-gateways/test", async (HttpContext ctx, Application.Payments.PaymentGatewaySettingsService s, TestGatewayRequest r, CancellationToken ct) =>
            await s.TestAsync(await RequestActor.ActorAsync(ctx), r, ct));

        // Returns 201 Created with the collection path as the Location header, not a per-intent
        // URL, and the created intent as the body.
        api.MapPost("/payment-intents", async (HttpContext ctx, Application.Payments.PaymentIntentService s, CreatePaymentIntentRequest r, CancellationToken ct) =>
            Results.Created("/api/v1/payment-intents", await s.CreateAsync(await RequestActor.ActorAsync(ctx), r, ct)));
        api.MapGet("/payment-intents/{id:guid}", async (HttpContext ctx, Application.Payments.PaymentIntentService s, Guid id, CancellationToken ct) =>
            await s.GetAsync(await RequestActor.ActorAsync(ctx), id, ct, true));
        api.MapPost("/payment-intents/{id:guid}/cancel", async (HttpContext ctx, Application.Payments.PaymentIntentService s, Guid id, CancellationToken ct) =>
            await s.CancelAsync(await RequestActor.ActorAsync(ctx), id, ct));
        // An omitted attention flag means false, and paging defaults to page 1 with 50 items.
        api.MapGet("/payment-intents", async (HttpContext ctx, Application.Payments.PaymentIntentService s, bool? attention, int? page, int? pageSize, CancellationToken ct) =>
            await s.ListAsync(await RequestActor.ActorAsync(ctx), attention ?? false, page ?? 1, pageSize ?? 50, ct));
        api.MapPost("/payment-intents/{id:guid}/refunded", async (HttpContext ctx, Application.Payments.PaymentIntentService s, Guid id, MarkPaymentIntentRefundedRequest r, CancellationToken ct) =>
            await s.MarkRefundedAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
        api.MapPost("/payment-intents/{id:guid}/assign", async (HttpContext ctx, Application.Payments.PaymentIntentService s, Guid id, AssignPaymentIntentRequest r, CancellationToken ct) =>
            await s.AssignAsync(await RequestActor.ActorAsync(ctx), id, r, ct));
    }
}

/// <summary>Refreshes the open payment intents every two seconds.</summary>
internal sealed class PaymentGatewayWorker(IServiceScopeFactory scopes, ILogger<PaymentGatewayWorker> log, Application.Operations.CrashRecorder crashes) : BackgroundService
{
    /// <summary>
    /// Each pass runs in its own try block, so one failing refresh never ends the loop; only
    /// cancellation does.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes before the refresh, so the first refresh happens about two
                // seconds after start. Cancelling the token during the wait throws
                // OperationCanceledException, which the first catch turns into a clean exit.
                await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
                // A new async scope per pass gives each refresh its own scoped
                // PaymentIntentService, and "await using" disposes that scope when the pass ends.
                await using var scope = scopes.CreateAsyncScope();
                await scope.ServiceProvider.GetRequiredService<Application.Payments.PaymentIntentService>().RefreshOpenAsync(stoppingToken);
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                // Any other exception is swallowed here, so the next pass starts after the usual
                // two-second wait.
                log.LogWarning(ex, "Online payment check failed; it runs again shortly.");
                // Recorded, not just logged.
                crashes.Record(ex, "job: online payments");
            }
        }
    }
}
