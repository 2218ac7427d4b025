using Microsoft.AspNetCore.Http;
using PriveLio.Application;
using PriveLio.Application.Licensing;
using PriveLio.Contracts;
using PriveLio.Contracts.Releases;
using PriveLio.Contracts.V1;

namespace PriveLio.StoreHost;

/// <summary>
/// This gate runs before the application. While maintenance is on, it answers requests with 503. It
/// records the cart activity a till reports. It refuses tills older than the minimum supported version.
/// </summary>
internal sealed class ClientGate
{
    private readonly RequestDelegate next;
    public ClientGate(RequestDelegate next) => this.next = next;

    /// <summary>
    /// An outdated till can still reach these paths, so it can enroll, fetch its update and take up the certificate.
    /// </summary>
    private static readonly string[] AlwaysOpen =
    {
        "/api/v1/health", "/api/v1/terminals/enroll", "/api/v1/terminals/update",
        "/api/v1/terminals/update/installer", "/api/v1/terminals/certificate",
        "/api/v1/terminals/certificate/ack",
    };

    public Task InvokeAsync(HttpContext ctx, MaintenanceGate maintenance,
        PriveLio.Application.Licensing.TillActivity activity, UpdateOptions updates)
    {
        var path = ctx.Request.Path;
        if (maintenance.IsOn
            && !path.Equals("/api/v1/health", StringComparison.OrdinalIgnoreCase)
            && !path.Equals("/api/v1/backups/restore", StringComparison.OrdinalIgnoreCase))
        {
            ctx.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
            ctx.Response.Headers.RetryAfter = "30";
            return ctx.Response.WriteAsJsonAsync(new ErrorEnvelope(new ApiError(
                maintenance.Code!, maintenance.Message!, new Dictionary<string, object>(),
                RequestActor.CorrelationId(ctx).ToString())), ApiJson.Options);
        }

        // When no device is paired for the request, the activity is recorded for this PC.
        var cart = ctx.Request.Headers["X-PriveLio-Cart"];
        if (cart.Count > 0) activity.Record(RequestActor.DeviceId(ctx)?.ToString() ?? "this-pc", cart.ToString());

        // A till below the minimum client version is refused everywhere except the paths it needs to update itself.
        var version = ctx.Request.Headers["X-PriveLio-Version"];
        if (version.Count > 0 && ReleaseVersion.TryParse(version.ToString(), out var tillVersion)
            && ReleaseVersion.TryParse(updates.MinimumClient, out var minimum) && tillVersion < minimum
            && !AlwaysOpen.Any(p => path.Equals(p, StringComparison.OrdinalIgnoreCase)))
        {
            ctx.Response.StatusCode = StatusCodes.Status426UpgradeRequired;
            return ctx.Response.WriteAsJsonAsync(new ErrorEnvelope(new ApiError(
                "client.update_required",
                $"This till runs PriveLio {tillVersion}, older than the store server serves ({minimum} or later). "
                + "Update this till from the store PC.",
                new Dictionary<string, object> { ["minimumClient"] = minimum.ToString() },
                RequestActor.CorrelationId(ctx).ToString())), ApiJson.Options);
        }
        return next(ctx);
    }
}
