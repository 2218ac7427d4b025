/*
 * Gates restore requests to local callers and resolves their actor once setup is done.
 */
using PriveLio.Application;
using PriveLio.Application.Catalog;
using PriveLio.Application.Identity;
using PriveLio.Application.Operations;
using PriveLio.Application.Settings;
using PriveLio.Application.Sync;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using Microsoft.AspNetCore.Http.HttpResults;

namespace PriveLio.StoreHost;

internal static partial class Endpoints
{
    /// <summary>
    /// Non-local requests throw; a local request on an unconfigured store yields null instead of an
    /// actor.
    /// </summary>
    static async Task<Actor?> RestoreActorAsync(HttpContext ctx, SetupService setup, CancellationToken ct) =>
        RequestActor.IsLocal(ctx)
            ? ((await setup.StatusAsync(ct)).IsConfigured ? await RequestActor.ActorAsync(ctx) : null)
            : throw new PriveLio.Domain.Common.PermissionDeniedException("restore.local_only");
}
