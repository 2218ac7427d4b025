using Microsoft.AspNetCore.Http;
using PriveLio.Application.Identity;
using PriveLio.Domain.Common;

namespace PriveLio.StoreHost;

/// <summary>
/// A device on the LAN must present its device credential over HTTPS to use the API. Pairing and the
/// health check are the only paths open without one. Requests from the local machine are exempt.
/// </summary>
internal sealed class DeviceGate
{
    /// <summary>The key in the request items that holds the id of the authenticated device.</summary>
    public const string ItemKey = "PriveLio.DeviceId";

    /// <summary>The paths a LAN device may reach before it has paired.</summary>
    private static readonly PathString[] Open =
    {
        new("/api/v1/health"),
        new("/api/v1/terminals/enroll"),
    };

    private readonly RequestDelegate next;

    public DeviceGate(RequestDelegate next) => this.next = next;

    public async Task InvokeAsync(HttpContext ctx, TerminalService terminals)
    {
        if (!RequestActor.IsLocal(ctx))
        {
            // The device credential crosses the LAN in a header, so plain HTTP is refused.
            if (!ctx.Request.IsHttps)
                throw new DeviceRequiredException();

            if (!Open.Any(p => ctx.Request.Path.Equals(p, StringComparison.OrdinalIgnoreCase)))
            {
                var device = await terminals.AuthenticateAsync(
                    ctx.Request.Headers["X-PriveLio-Device"].ToString(),
                    ctx.RequestAborted,
                    LanEndpoint.Normalize(ctx.Connection.RemoteIpAddress),
                    ctx.Request.Headers["X-PriveLio-Version"].ToString())
                    ?? throw new DeviceRequiredException();

                ctx.Items[ItemKey] = device.Id;
            }
        }

        await next(ctx);
    }
}

/// <summary>
/// Raised when a LAN request comes without a valid device credential, or not over HTTPS.
/// </summary>
internal sealed class DeviceRequiredException : DomainException
{
    public DeviceRequiredException()
        : base("device.required",
            "This PC is not paired with the store server, or its pairing was withdrawn. "
            + "Ask the owner for a new code on the store PC.", null) { }
}
