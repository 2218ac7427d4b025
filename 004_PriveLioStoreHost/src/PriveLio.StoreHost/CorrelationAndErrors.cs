using System.Text.Json;
using PriveLio.Application.Operations;
using PriveLio.Application.Sync;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;

namespace PriveLio.StoreHost;

/// <summary>
/// Gives every request a correlation ID, and turns any unhandled exception into the error
/// envelope, logging it as it does.
/// </summary>
internal sealed class CorrelationAndErrors(RequestDelegate next, ILogger<CorrelationAndErrors> log)
{
    public const string Header = "X-Correlation-Id";

    public async Task InvokeAsync(HttpContext ctx, CrashRecorder crashes)
    {
        var id = Guid.TryParse(ctx.Request.Headers[Header], out var g) ? g : Guid.NewGuid();
        ctx.Items[Header] = id;
        ctx.Response.Headers[Header] = id.ToString();
        try { await next(ctx); }
        catch (Exception ex) when (!ctx.Response.HasStarted)
        {
            var (status, code, message, details) = Map(ex);
            if (status >= 500 && code != "gateway.unreachable")
            {
                // An unexpected failure is kept on this PC until someone looks. An unreachable
                // gateway is an expected failure that clears on its own, so it is only logged.
                log.LogError(ex, "Unhandled error {CorrelationId} on {Method} {Path}", id, ctx.Request.Method, ctx.Request.Path);
                crashes.Record(ex, $"{ctx.Request.Method} {(ctx.GetEndpoint() as RouteEndpoint)?.RoutePattern.RawText ?? "(no route)"}");
            }
            else log.LogInformation("{Code} {CorrelationId} on {Method} {Path}", code, id, ctx.Request.Method, ctx.Request.Path);
            ctx.Response.Clear();
            // Clear() removes every header, including the one the client debugs by; put it back.
            ctx.Response.Headers[Header] = id.ToString();
            ctx.Response.StatusCode = status;
            await ctx.Response.WriteAsJsonAsync(new ErrorEnvelope(new ApiError(code, message, details, id.ToString())), ApiJson.Options);
        }
    }

    private static (int Status, string Code, string Message, IReadOnlyDictionary<string, object> Details) Map(Exception ex) => ex switch
    {
        PermissionDeniedException p => (403, p.Code, p.Message, p.Details),
        NotFoundException n => (404, n.Code, n.Message, n.Details),
        ConflictException c => (409, c.Code, c.Message, c.Details),
        UnauthenticatedException u => (401, u.Code, u.Message, u.Details),
        DeviceRequiredException d => (401, d.Code, d.Message, d.Details),
        // A rejected sign-in leaves the service as a plain DomainException; its code decides the status.
        DomainException { Code: "auth.invalid" } d => (401, d.Code, d.Message, d.Details),
        DomainException { Code: "auth.locked" or "pin.locked" } d => (429, d.Code, d.Message, d.Details),
        DomainException { Code: "pin.not_here" } d => (403, d.Code, d.Message, d.Details),
        DomainException { Code: "auth.not_on_this_pc" or "auth.password_expired" } d => (403, d.Code, d.Message, d.Details),
        DomainException { Code: "setup.required" } d => (409, d.Code, d.Message, d.Details),
        DomainException { Code: "gateway.unreachable" } d => (503, d.Code, d.Message, d.Details),
        CloudUnreachableException => (503, "cloud.unreachable", ex.Message, new Dictionary<string, object>()),
        PayloadTooLargeException p => (413, p.Code, p.Message, p.Details),
        DomainException d => (422, d.Code, d.Message, d.Details),
        // A client that closed its socket mid-body, or JSON we could not read: not our
        // incident to report, and letting it fall through would 500.
        _ when ex is BadHttpRequestException or JsonException
            => (400, "request.invalid", "The request could not be read. " + FirstLine(ex.Message), new Dictionary<string, object>()),
        _ => (500, "server.error", "Something went wrong on the store server. Quote the correlation ID when reporting it.", new Dictionary<string, object>()),
    };

    private static string FirstLine(string s) => s.Split('\n')[0];
}

/// <summary>Raised when a protected request arrives with no (or an invalid/expired) session.</summary>
internal sealed class UnauthenticatedException : DomainException
{
    public UnauthenticatedException() : base("auth.required", "Sign in to continue.") { }
}

/// <summary>Convenience accessors on <see cref="HttpContext"/> that middleware stashed for us.</summary>
internal static class RequestActor
{
    public static Guid CorrelationId(this HttpContext ctx) => ctx.Items.TryGetValue(CorrelationAndErrors.Header, out var v) && v is Guid g ? g : Guid.NewGuid();

    public static Guid? DeviceId(this HttpContext ctx) => ctx.Items.TryGetValue("PriveLio.DeviceId", out var v) && v is Guid g ? g : null;

    public static string? BearerToken(this HttpContext ctx)
    {
        var header = ctx.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header["Bearer ".Length..].Trim() : null;
    }

    public static async Task<Application.Actor> ActorAsync(this HttpContext ctx)
    {
        if (ctx.Items.TryGetValue("Actor", out var cached) && cached is Application.Actor cachedActor) return cachedActor;
        var svc = ctx.RequestServices.GetRequiredService<Application.Identity.AuthService>();
        var actor = await svc.AuthenticateAsync(BearerToken(ctx), ctx.CorrelationId(), DeviceId(ctx), ctx.RequestAborted)
                    ?? throw new UnauthenticatedException();
        ctx.Items["Actor"] = actor;
        return actor;
    }

    /// <summary>
    /// True when the request came from this machine: it has no remote address, a loopback one,
    /// or no connection feature at all.
    /// </summary>
    public static bool IsLocal(this HttpContext ctx)
        => ctx.Connection.RemoteIpAddress is null
           || System.Net.IPAddress.IsLoopback(ctx.Connection.RemoteIpAddress)
           || ctx.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpConnectionFeature>() is null;
}
