using PriveLio.Application.Operations;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;

// Crashes are reports, not part of the sale: the store accepts them locally and forwards them brain-ward as a convenience
// (Docs/Docs/Plans/Auditability.md). Every attendant may report a crash a cashier hit (the one exception to manager-only write
// endpoints — a report changes nothing), and only a managing attendant may configure the consent.
namespace PriveLio.StoreHost;

internal static class CrashReportEndpoints
{
    /// <summary>A cashier's batch comfortably fits; this bounds abuse — an oversized body is rejected before it is read.</summary>
    public const long MaxBody = 256 * 1024;

    public static void MapCrashReportsApi(this RouteGroupBuilder api)
    {
        api.MapPost(
                "/crash-reports",
                async (HttpContext ctx, CrashReportService crashes, CancellationToken ct) =>
                {
                    var actor = await RequestActor.ActorAsync(ctx);
                    var request = await ReadLimitedAsync(ctx, ct);
                    var response = await crashes.SubmitAsync(actor, request, RequestActor.DeviceId(ctx), ct);
                    return Results.Json(response, ApiJson.Options, statusCode: StatusCodes.Status202Accepted);
                })
            .Accepts<SubmitCrashReportsRequest>("application/json")
            .Produces<SubmitCrashReportsResponse>(StatusCodes.Status202Accepted);

        api.MapGet("/crash-reports", async (HttpContext ctx, CrashReportService crashes, CancellationToken ct) =>
            await crashes.ListAsync(await RequestActor.ActorAsync(ctx), ct));

        api.MapPut("/settings/crash-reports", async (HttpContext ctx, CrashReportService crashes, SaveCrashReportSettingsRequest request, CancellationToken ct) =>
            await crashes.SaveSettingsAsync(await RequestActor.ActorAsync(ctx), request, ct));
    }

    private static async Task<SubmitCrashReportsRequest> ReadLimitedAsync(HttpContext ctx, CancellationToken ct)
    {
        if (ctx.Request.ContentLength is { } declared && declared > MaxBody)
            throw new PayloadTooLargeException();
        var limit = ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (limit is not null && !limit.IsReadOnly)
            limit.MaxRequestBodySize = MaxBody;
        try
        {
            return await System.Text.Json.JsonSerializer.DeserializeAsync<SubmitCrashReportsRequest>(ctx.Request.Body, ApiJson.Options, ct);
        }
        catch (BadHttpRequestException over) when (over.StatusCode == StatusCodes.Status413PayloadTooLarge)
        {
            throw new PayloadTooLargeException();
        }
    }
}

internal sealed class PayloadTooLargeException() : DomainException("request.too_large", "The request is too large. Send fewer crash reports at a time.");
