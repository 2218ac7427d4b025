/*
 * Builds and runs the store host as a web app that can also run as a Windows service. Before the
 * container is built, it applies any pending restore to the database file. It then registers
 * infrastructure, application services, options and background workers, and sets up Kestrel with
 * an optional LAN HTTPS listener that picks its certificate per connection. After the build it
 * installs crash hooks, migrates the database and records the restore outcome, then adds the
 * middleware and routes and runs.
 */
using System.Net;
using Microsoft.Extensions.Hosting.WindowsServices;
using PriveLio.Application;
using PriveLio.Application.Licensing;
using PriveLio.Application.Identity;
using PriveLio.Application.Operations;
using PriveLio.Application.Posting;
using PriveLio.Application.Sync;
using PriveLio.Contracts;
using PriveLio.Infrastructure;
using PriveLio.Infrastructure.Backups;
using PriveLio.StoreHost;

// The store server: loopback HTTP for this PC's till, HTTPS on the LAN when Store:Lan:Enabled.
var builder = WebApplication.CreateBuilder(args);
// When the process is not running as a Windows service, UseWindowsService has no effect, so the
// same program also runs from a console.
builder.Host.UseWindowsService(o => o.ServiceName = "PriveLioStoreHost");

var databasePath = builder.Configuration["Store:DatabasePath"] ?? string.Empty;
// Backups, crash-pending.json and the LAN endpoint's data all go under this folder.
var dataDirectory = Path.GetDirectoryName(Path.GetFullPath(databasePath.Length > 0 ? databasePath : ".")) ?? ".";
// The pending restore is applied before any service is built, so the database file is swapped
// before anything opens it. Logging is not built yet, so any message goes to the console.
if (databasePath.Length > 0 && await RestoreService.ApplyPendingAsync(databasePath, CancellationToken.None) is { } swapped)
    Console.WriteLine(swapped);

var services = builder.Services;
// LanEndpoint is built once from the Store:Lan section. The next line registers ILanEndpoint as
// that same instance, so both resolve to one object.
services.AddSingleton(sp => LanEndpoint.Create(builder.Configuration.GetSection("Store:Lan"), dataDirectory,
    sp.GetRequiredService<ISecretProtector>()));
services.AddSingleton<ILanEndpoint>(sp => sp.GetRequiredService<LanEndpoint>());
// The restarter is chosen by whether the process is running as a Windows service.
if (WindowsServiceHelpers.IsWindowsService()) services.AddSingleton<IStoreRestarter, ServiceStoreRestarter>();
else services.AddSingleton<IStoreRestarter, StoppingStoreRestarter>();
services.AddSingleton<IUpdateInstaller, ServiceUpdateInstaller>();
// Crash details waiting to be reported are kept in crash-pending.json in the data folder.
services.AddSingleton(new CrashRecorderOptions { PendingFile = Path.Combine(dataDirectory, "crash-pending.json") });
// SendPK is reached at SendPk:BaseAddress (its default is SendPK itself).
services.AddSingleton(builder.Configuration.GetSection("SendPk").Get<PriveLio.Application.Parties.SendPkOptions>()
    ?? new PriveLio.Application.Parties.SendPkOptions());
// The database path and the backups folder under the data folder are handed to infrastructure
// registration.
services.AddPriveLioInfrastructure(new StoreDatabaseOptions
{
    DatabasePath = databasePath,
    BackupDirectory = Path.Combine(dataDirectory, "backups"),
});
services.AddPriveLioApplication();
services.AddStoreOpenApi();
// HTTP JSON serialization uses the same settings as ApiJson, copied in here.
services.ConfigureHttpJsonOptions(o => ApiJson.CopyTo(o.SerializerOptions));
// A request we cannot read throws, so CorrelationAndErrors answers it with request.invalid.
services.Configure<Microsoft.AspNetCore.Routing.RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);
// Each hosted service starts with the host; the pass workers from PassWorkers.cs are among them.
services.AddHostedService<HeldBillWorker>();
services.AddHostedService<ImportWorker>();
services.AddHostedService<SyncWorker>();
services.AddHostedService<BillingScaleWorker>();
services.AddHostedService<CrashReportWorker>();
services.AddHostedService<PaymentGatewayWorker>();
services.AddHostedService<LanCertificateWorker>();
services.AddHostedService<FiscalWorker>();
services.AddHostedService<BackupWorker>();
services.AddHostedService<CloudBackupWorker>();
services.AddHostedService<SmsReminderWorker>();
services.AddHostedService<UpdateCheckWorker>();

builder.WebHost.ConfigureKestrel(k =>
{
    // Port 47520 on loopback is always opened, with or without the LAN.
    k.Listen(IPAddress.Loopback, 47520);
    var lan = k.ApplicationServices.GetRequiredService<LanEndpoint>();
    // With no LAN certificate store, the LAN listener is skipped entirely.
    if (lan.Store is not { } store) return;
    // The selector runs on each TLS handshake and chooses a certificate from the client's IP
    // address and the current UTC time.
    k.ListenAnyIP(lan.Port, l => l.UseHttps(h => h.ServerCertificateSelector = (connection, _) =>
    {
        // When connection is null, a null address goes to Select.
        var certificate = store.Select((connection?.RemoteEndPoint as IPEndPoint)?.Address, DateTime.UtcNow, out var fingerprint);
        // The fingerprint of the chosen certificate is kept in the connection's Items under
        // FingerprintItem, so later request handling can read it.
        if (connection is not null) connection.Items[LanEndpoint.FingerprintItem] = fingerprint;
        return certificate;
    }));
});

var app = builder.Build();
// Crash hooks are installed right after the build, before migration, so start-up failures from
// then on are recorded.
ProcessCrashHooks.Install(app.Services.GetRequiredService<CrashRecorder>());
// Migration runs before the host serves requests. A non-null result is logged as text.
if (await app.Services.GetRequiredService<StoreDatabase>().MigrateAsync(CancellationToken.None) is { } migrated)
    app.Logger.LogInformation("{Migrated}", migrated);
// RestoreService and Audit are resolved from a short-lived scope and disposed once the outcome is
// recorded.
await using (var scope = app.Services.CreateAsyncScope())
    await scope.ServiceProvider.GetRequiredService<RestoreService>()
        .RecordOutcomeAsync(scope.ServiceProvider.GetRequiredService<Audit>(), CancellationToken.None);

// CorrelationAndErrors comes first so it wraps both gates and every endpoint. That includes the
// bad-request exceptions enabled above.
app.UseMiddleware<CorrelationAndErrors>();
app.UseMiddleware<DeviceGate>();
app.UseMiddleware<ClientGate>();
app.MapStoreApi();
app.MapOpenApi(StoreOpenApi.Path);
// Run blocks until the host shuts down.
app.Run();

public partial class Program;
