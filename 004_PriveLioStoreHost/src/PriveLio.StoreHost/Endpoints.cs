using PriveLio.Application;
using PriveLio.Application.Catalog;
using PriveLio.Application.Customers;
using PriveLio.Application.Documents;
using PriveLio.Application.Identity;
using PriveLio.Application.Notifications;
using PriveLio.Application.Operations;
using PriveLio.Application.Printing;
using PriveLio.Application.Printing.Dtos;
using PriveLio.Application.Reports;
using PriveLio.Application.Settings;
using PriveLio.Application.Stock;
using PriveLio.Application.Sync;
using PriveLio.Application.Trade;
using PriveLio.Contracts.V1;
using PriveLio.StoreHost.Ui;
using Microsoft.AspNetCore.Http.HttpResults;

namespace PriveLio.StoreHost;

internal static partial class Endpoints
{
    static async Task<Actor?> RestoreActorAsync(HttpContext ctx, SetupService setup, CancellationToken ct) =>
        RequestActor.IsLocal(ctx)
            ? ((await setup.StatusAsync(ct)).IsConfigured ? await RequestActor.ActorAsync(ctx) : null)
            : throw new PriveLio.Domain.Common.PermissionDeniedException("restore.local_only");
}
