/*
 * Integration tests that drive the store's backup, cloud sync, crash report, update, licence,
 * draft and restore routes over HTTP, with a cloud app hosted locally in the test process.
 * CloudStandIn starts that cloud app once per test class and exposes its address.
 * BackupAndCloudJobsTests shares one store host across its tests, so each test pairs through
 * PairAsync only when needed and reads current versions before saving. RestoreJobTests opens two
 * stores in turn on one temporary database file: the first stages a restore and the second
 * performs the swap as it starts. Refused calls are checked as (status, code) pairs from
 * StoreHostFixture.RefusalAsync.
 */
using System.Net;
using System.Net.Http.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using PriveLio.Application.Operations;
using PriveLio.Application.Sync;
using PriveLio.Contracts;
using PriveLio.Contracts.V1;
using PriveLio.OutsideHosts;
using Xunit;

namespace PriveLio.Tests;

/// <summary>The cloud stand-in (stubs/PriveLio.OutsideHosts), on a free loopback port.</summary>
public sealed class CloudStandIn : IAsyncLifetime
{
    /// <summary>
    /// Set only in InitializeAsync, so App and Url must not be read before xunit has run it.
    /// </summary>
    public WebApplication App { get; private set; } = null!;
    /// <summary>
    /// The trailing slash makes relative paths such as "portal/changes" resolve under this address
    /// instead of replacing its last segment.
    /// </summary>
    public string Url => App.Urls.First() + "/";

    public async Task InitializeAsync()
    {
        // Port 0 lets the operating system choose a free port. The configuration entry registers a
        // business under the pairing code PAIR-1, which PairAsync and the restore test use. A code
        // it does not list, such as NOPE, is refused.
        App = OutsideHost.Build("cloud", ["--urls", "http://127.0.0.1:0", "--Cloud:Businesses:PAIR-1=Zam Zam Traders"])!;
        // The app is started here, before any test reads Url, so the tests can reach it as soon as
        // the fixture is ready.
        await App.StartAsync();
    }

    /// <summary>
    /// The cloud app is disposed only after every test in the class has finished.
    /// </summary>
    public async Task DisposeAsync() => await App.DisposeAsync();
}

/// <summary>Jobs 24, 25, 29, 32, 33, 35 through their routes, the store paired with the cloud stand-in.</summary>
public sealed class BackupAndCloudJobsTests(StoreHostFixture host, CloudStandIn cloud)
    : IClassFixture<StoreHostFixture>, IClassFixture<CloudStandIn>
{
    /// <summary>
    /// Long enough to pass the backup password check, which refuses "short" in the backup test.
    /// </summary>
    const string BackupPassword = "Backup#Pass2026";

    /// <summary>
    /// Unlike the typed host.PostAsync and host.PutAsync calls, these return the raw response so
    /// that a refused call can be handed to RefusalAsync.
    /// </summary>
    Task<HttpResponseMessage> Post(string path, object body) => host.Api.PostAsJsonAsync(path, body, ApiJson.Options);
    Task<HttpResponseMessage> Put(string path, object body) => host.Api.PutAsJsonAsync(path, body, ApiJson.Options);

    /// <summary>
    /// All tests in this class share one store and may run in any order, and the sync test unpairs
    /// at its end. Pairing only when the status shows no CloudUrl lets any test call this first.
    /// </summary>
    async Task PairAsync()
    {
        if ((await host.GetAsync<CloudStatusDto>("cloud")).CloudUrl is null)
            await host.PostAsync<CloudStatusDto>("cloud/pair", new PairStoreRequest(cloud.Url, "PAIR-1"));
    }

    /// <summary>
    /// Setting a valid password turns encryption on, so the backup taken next must be encrypted and
    /// appear in the backup list. The settings save follows a version check: a save moves Version
    /// up by one, and repeating the save with the old version gets 409.
    /// </summary>
    [Fact]
    public async Task Backups_take_an_encrypted_copy_under_their_password_and_settings()
    {
        Assert.Equal((422, "validation.failed"), await StoreHostFixture.RefusalAsync(await Put("backups/password", new SetBackupPasswordRequest("short"))));
        Assert.True((await host.PutAsync<BackupStatusDto>("backups/password", new SetBackupPasswordRequest(BackupPassword))).Encrypted);
        var file = await host.PostAsync<BackupFileDto>("backups", new { });
        Assert.True(file.Encrypted);
        Assert.Contains((await host.GetAsync<BackupStatusDto>("backups")).Files, f => f.Name == file.Name);

        // Read first because another test on the same host may already have changed these settings
        // and their Version.
        var settings = await host.GetAsync<BackupSettingsDto>("settings/backups");
        var saved = await host.PutAsync<BackupSettingsDto>("settings/backups",
            new SaveBackupSettingsRequest("22:30", true, 5, null, null, 3, settings.Version));
        Assert.Equal(("22:30", 5, settings.Version + 1), (saved.DailyAt, saved.KeepCount, saved.Version));
        // settings.Version is now one behind the saved value, so this identical save is refused as
        // stale.
        Assert.Equal(409, (await StoreHostFixture.RefusalAsync(await Put("settings/backups",
            new SaveBackupSettingsRequest("22:30", true, 5, null, null, 3, settings.Version)))).Status);
    }

    /// <summary>
    /// The steps run in order: refuse an unknown code, pair, sync, control resend and pause, then
    /// unpair. Each step depends on the state the step before it left behind.
    /// </summary>
    [Fact]
    public async Task Cloud_sync_pairs_sends_the_outbox_and_unpairs()
    {
        Assert.Equal((422, "pairing.code_unknown"), await StoreHostFixture.RefusalAsync(await Post("cloud/pair", new PairStoreRequest(cloud.Url, "NOPE"))));
        await PairAsync();
        var pass = await host.PostAsync<SyncResultDto>("cloud/sync", new { });
        Assert.Equal("connected", pass.State);
        // Sent equal to Acknowledged means the cloud acknowledged every event of this pass, so
        // none stay pending and the staff snapshot is among the acknowledged ones.
        Assert.Equal(pass.Sent, pass.Acknowledged);
        Assert.Empty(await host.GetAsync<List<OutboxEventDto>>("cloud/events?status=pending&take=100"));
        Assert.Contains(await host.GetAsync<List<OutboxEventDto>>("cloud/events?status=acknowledged&take=100"), e => e.EventType == "store.staff_snapshot");
        Assert.Empty(await host.GetAsync<List<InboundChangeDto>>("cloud/changes?status=conflict&take=12"));
        // A random change id matches no inbound change, so resolving it gets 404.
        Assert.Equal(404, (await StoreHostFixture.RefusalAsync(await Post($"cloud/changes/{Guid.NewGuid()}/resolve", new ResolveChangeRequest("cloud")))).Status);

        Assert.Equal("running", (await host.PostAsync<CloudStatusDto>("cloud/resend", new { })).Resend!.State);
        Assert.NotEqual("running", (await host.PostAsync<CloudStatusDto>("cloud/resend/stop", new { })).Resend!.State);
        // No events are dead-lettered at this point, so a retry finds nothing to retry.
        Assert.Equal(0, (await host.PostAsync<RetryDeadLettersDto>("cloud/events/retry", new RetryDeadLettersRequest())).Retried);
        var sync = await host.GetAsync<SyncSettingsDto>("settings/sync");
        // Pausing moves the sync settings Version up by one, so unpausing below must send
        // sync.Version + 1.
        Assert.True((await host.PutAsync<SyncSettingsDto>("settings/sync", new SaveSyncSettingsRequest(true, sync.Version))).Paused);
        Assert.Equal("paused", (await host.PostAsync<SyncResultDto>("cloud/sync", new { })).State);
        await host.PutAsync<SyncSettingsDto>("settings/sync", new SaveSyncSettingsRequest(false, sync.Version + 1));

        // Unpairing needs the confirmation word UNPAIR. Any other word, such as "yes", is refused
        // with 422.
        Assert.Equal(422, (await StoreHostFixture.RefusalAsync(await Post("cloud/unpair", new UnpairCloudRequest("yes")))).Status);
        await host.PostAsync<SyncResultDto>("cloud/sync", new { });   // the settings change goes up first
        var unpaired = await host.PostAsync<UnpairResultDto>("cloud/unpair", new UnpairCloudRequest("UNPAIR"));
        // CloudTold reports that the cloud was informed of the unpairing.
        Assert.True(unpaired.CloudTold);
        Assert.Equal("not_connected", unpaired.Status.State);
    }

    [Fact]
    public async Task Alert_and_staff_snapshots_are_not_sent_again_after_a_restart_when_nothing_changed()
    {
        await PairAsync();
        // Disposed at the end of the test, together with the services created from it.
        await using var scope = host.Services.CreateAsyncScope();
        // as after a restart: the snapshot memory starts cold and reads the last snapshot of its kind queued
        T Cold<T>() => ActivatorUtilities.CreateInstance<T>(scope.ServiceProvider, new CloudSnapshotMemory());
        // Each call builds a new publisher with an empty CloudSnapshotMemory. The first call's
        // result is not checked because an earlier test may already have queued the same snapshot.
        // The second call must return false, because the cold memory falls back to the last queued
        // snapshot and nothing has changed since.
        foreach (var publishCold in new Func<Task<bool>>[] { () => Cold<AlertSnapshots>().PublishIfChangedAsync(default),
            () => Cold<StaffSnapshots>().PublishIfChangedAsync(default) })
        {
            await publishCold();
            Assert.False(await publishCold());
        }
    }

    [Fact]
    public async Task Cloud_backups_upload_to_the_cloud_list_and_download()
    {
        await PairAsync();
        await host.PutAsync<BackupStatusDto>("backups/password", new SetBackupPasswordRequest(BackupPassword));
        var settings = await host.GetAsync<BackupSettingsDto>("settings/backups");
        // This request turns CloudCopy on. Sent as it is, it is refused with validation.failed.
        // The same request with CloudCopyPasswordKept set is accepted.
        var off = new SaveBackupSettingsRequest(null, false, 14, null, null, 2, settings.Version, CloudCopy: true);
        Assert.Equal((422, "validation.failed"), await StoreHostFixture.RefusalAsync(await Put("settings/backups", off)));
        await host.PutAsync<BackupSettingsDto>("settings/backups", off with { CloudCopyPasswordKept = true });

        var file = await host.PostAsync<BackupFileDto>("backups", new { });
        CloudBackupListDto list;
        // The upload runs in the background. The loop polls up to 60 times, 250 ms apart, which is
        // about 15 seconds, and stops as soon as a copy is listed. If the list is still empty,
        // Assert.Single fails.
        for (var i = 0; (list = await host.GetAsync<CloudBackupListDto>("backups/cloud")).Copies.Count == 0 && i < 60; i++)
            await Task.Delay(250);
        var copy = Assert.Single(list.Copies);
        Assert.Equal((file.Name, file.Bytes), (copy.FileName, copy.Bytes));
        // Retrying after the copy has already been made reports the state copied.
        Assert.Equal("copied", (await host.PostAsync<CloudCopyStatusDto>("backups/cloud/retry", new { })).State);

        // Downloading brings the copy back as a local backup with the same byte count, shown in
        // the local list. An unknown copy id gets 404.
        var back = await host.PostAsync<BackupFileDto>($"backups/cloud/{copy.Id}/download", new { });
        Assert.Equal(file.Bytes, back.Bytes);
        Assert.Contains((await host.GetAsync<BackupStatusDto>("backups")).Files, f => f.Name == back.Name);
        Assert.Equal(404, (await StoreHostFixture.RefusalAsync(await Post($"backups/cloud/{Guid.NewGuid()}/download", new { }))).Status);
    }

    [Fact]
    public async Task Changes_made_in_the_cloud_are_applied_by_the_stores_sync_or_wait_as_conflicts()
    {
        await PairAsync();
        // Calls the cloud app's portal directly, the side from which changes are handed to the
        // store.
        using var portal = new HttpClient { BaseAddress = new Uri(cloud.Url) };
        // Posts a change for branch MAIN and returns the id the cloud gives it. A non-success
        // reply throws.
        async Task<Guid> HandOver(string kind, object payload) => (await (await portal.PostAsJsonAsync("portal/changes",
            new { branchCode = "MAIN", kind, payload, requestedBy = "Owner" }, ApiJson.Options)).EnsureSuccessStatusCode()
            .Content.ReadFromJsonAsync<CloudChangeDto>(ApiJson.Options))!.ChangeId;
        // Returns result.status once the cloud has recorded a result object for the change, and
        // null while there is no result yet.
        async Task<string?> Verdict(Guid id) => (await portal.GetFromJsonAsync<System.Text.Json.JsonElement>($"portal/changes/{id}"))
            .GetProperty("result") is { ValueKind: System.Text.Json.JsonValueKind.Object } r ? r.GetProperty("status").GetString() : null;

        // A product created locally so that cloud changes have something to target.
        var tea = await host.PostAsync<ProductDetailDto>("products", new ProductUpsertRequest(ProductKindDto.Goods, "Tea 200g",
            null, null, null, "Tapal", null, "Grocery", null, false, null, "active", null,
            [new UnitInput(null, "PC", "Piece", 1, true, true, true, 250, 240, [])]));
        // baseVersion matches the product's current Version, so the sync applies the edit and the
        // cloud records "applied".
        var edit = await HandOver("product.edit", new { productId = tea.Id, baseVersion = tea.Version, subject = "Tea 200g", title = "Tapal Danedar 200g" });
        await host.PostAsync<SyncResultDto>("cloud/sync", new { });   // the background sync may have taken it first
        var renamed = await host.GetAsync<ProductDetailDto>($"products/{tea.Id}");
        Assert.Equal("Tapal Danedar 200g", renamed.Title);
        Assert.Equal("applied", await Verdict(edit));

        // This local save moves the product past renamed.Version. The cloud update below is
        // therefore based on a stale version and waits as a conflict, and the local title stays in
        // place.
        var local = await host.PutAsync<ProductDetailDto>($"products/{tea.Id}", new ProductUpsertRequest(ProductKindDto.Goods,
            "Danedar 200g", null, null, null, "Tapal", null, "Grocery", null, false, null, "active", renamed.Version,
            [new UnitInput(renamed.Units[0].Id, "PC", "Piece", 1, true, true, true, 250, 240, [])]));
        var update = await HandOver("product.update", new { productId = tea.Id, baseVersion = renamed.Version, subject = "Tea 200g",
            title = "Tapal Danedar Tea 200g", prices = new[] { new { unitId = renamed.Units[0].Id, retail = 270m } } });
        await host.PostAsync<SyncResultDto>("cloud/sync", new { });
        var conflict = Assert.Single(await host.GetAsync<List<InboundChangeDto>>("cloud/changes?status=conflict"));
        Assert.Equal((update, "conflict"), (conflict.Id, await Verdict(update)));
        Assert.Equal("Danedar 200g", (await host.GetAsync<ProductDetailDto>($"products/{tea.Id}")).Title);
        // Choosing the cloud side applies its title and the 270 retail price. The product's
        // Version becomes exactly one more than the local save's.
        Assert.Equal("resolved_cloud", (await host.PostAsync<InboundChangeDto>($"cloud/changes/{update}/resolve", new ResolveChangeRequest("cloud"))).Status);
        var chosen = await host.GetAsync<ProductDetailDto>($"products/{tea.Id}");
        Assert.Equal(("Tapal Danedar Tea 200g", 270m, local.Version + 1), (chosen.Title, chosen.Units[0].RetailPrice, chosen.Version));
        // A further sync reports the resolution, so the cloud's verdict changes from conflict to
        // resolved_cloud.
        await host.PostAsync<SyncResultDto>("cloud/sync", new { });
        Assert.Equal("resolved_cloud", await Verdict(update));

        // A follow-mode share of the sales section is applied on sync, so the section then shows
        // as "follows". Posting to its own route switches it back to "own".
        var share = await HandOver("settings.inherit", new { section = "sales", mode = "follow", revision = 1, values = new { maxDiscountPercent = 10m } });
        await host.PostAsync<SyncResultDto>("cloud/sync", new { });
        Assert.Equal("applied", await Verdict(share));
        Assert.Contains((await host.GetAsync<SettingsInheritanceDto>("settings/inheritance")).Sections, x => (x.Key, x.State) == ("sales", "follows"));
        Assert.Contains((await host.PostAsync<SettingsInheritanceDto>("settings/inheritance/sales/own", new { })).Sections, x => (x.Key, x.State) == ("sales", "own"));
    }

    [Fact]
    public async Task Crash_reports_are_kept_listed_and_sent_to_the_cloud()
    {
        // One crash report whose occurrence count is 2. The list read below shows that count.
        var report = new CrashReportInput(new string('a', 32), new string('b', 32), "desktop", "1.0.0", "Windows 11", ".NET 10",
            "BillingViewModel.Pay", "System.NullReferenceException", "Object reference not set", "at Pay()", 2,
            DateTime.UtcNow.AddMinutes(-5), DateTime.UtcNow);
        // The same report with App changed to "other" is refused, so the app value is checked on
        // submit.
        Assert.Equal((422, "validation.failed"), await StoreHostFixture.RefusalAsync(
            await Post("crash-reports", new SubmitCrashReportsRequest([report with { App = "other" }]))));
        Assert.Equal(1, (await host.PostAsync<SubmitCrashReportsResponse>("crash-reports", new SubmitCrashReportsRequest([report]))).Received);
        var list = await host.GetAsync<CrashReportsDto>("crash-reports");
        Assert.Equal(2, Assert.Single(list.Reports).Count);
        // A Version ahead of the current one is also refused with 409, not only a version that is
        // behind.
        Assert.Equal(409, (await StoreHostFixture.RefusalAsync(await Put("settings/crash-reports", new SaveCrashReportSettingsRequest(false, list.Version + 1)))).Status);

        await PairAsync();
        await using (var scope = host.Services.CreateAsyncScope())   // the CrashReportWorker's upload pass
            await scope.ServiceProvider.GetRequiredService<CrashReportService>().UploadAsync(default);
        // After the upload pass, the report carries the time it was sent.
        Assert.NotNull(Assert.Single((await host.GetAsync<CrashReportsDto>("crash-reports")).Reports).SentAtUtc);
        // Saving with the current version turns sending off. The next line turns it back on with
        // Version + 1, so the shared host keeps sending for other tests.
        Assert.False((await host.PutAsync<CrashReportsDto>("settings/crash-reports", new SaveCrashReportSettingsRequest(false, list.Version))).SendEnabled);
        await host.PutAsync<CrashReportsDto>("settings/crash-reports", new SaveCrashReportSettingsRequest(true, list.Version + 1));
    }

    [Fact]
    public async Task Updates_check_the_cloud_and_offer_the_tills_nothing_yet()
    {
        await PairAsync();
        var status = await host.GetAsync<UpdateStatusDto>("system/updates");
        // The mode "auto" is refused. "install-when-idle" with the same window and version is
        // accepted.
        Assert.Equal((422, "validation.failed"), await StoreHostFixture.RefusalAsync(
            await Put("system/updates/settings", new SaveUpdateSettingsRequest("auto", "02:00", "04:00", status.Settings!.Version))));
        var saved = await host.PutAsync<UpdateStatusDto>("system/updates/settings",
            new SaveUpdateSettingsRequest("install-when-idle", "02:00", "04:00", status.Settings!.Version));
        Assert.Equal(("install-when-idle", "02:00"), (saved.Settings!.Mode, saved.Settings.WindowStart));
        var checkedNow = await host.PostAsync<UpdateStatusDto>("system/updates/check", new { });
        Assert.NotNull(checkedNow.CheckedAtUtc);
        // The cloud offers no update, so download is refused with update.none and install with
        // update.not_ready.
        Assert.Null(checkedNow.Available);
        Assert.Equal((422, "update.none"), await StoreHostFixture.RefusalAsync(await Post("system/updates/download", new { })));
        Assert.Equal((422, "update.not_ready"), await StoreHostFixture.RefusalAsync(await Post("system/updates/install", new { })));

        // With no update downloaded, the tills are offered no installer, and fetching one is
        // refused.
        var offer = await host.GetAsync<TillUpdateDto>("terminals/update");
        Assert.Null(offer.Installer);
        Assert.Equal((422, "terminals.no_installer"), await StoreHostFixture.RefusalAsync(await host.Api.GetAsync("terminals/update/installer")));
    }

    /// <summary>
    /// The cloud business is paired but has been issued no licence. The refresh therefore leaves
    /// the store not_activated and unable to post, and a later read shows the same state.
    /// </summary>
    [Fact]
    public async Task Licence_stays_not_activated_when_the_cloud_refuses_it()
    {
        await PairAsync();
        var refreshed = await host.PostAsync<LicenceDto>("licence/refresh", new { });
        Assert.Equal(("not_activated", false), (refreshed.State, refreshed.CanPost));
        Assert.Contains("has issued no licence", refreshed.Detail);
        Assert.Equal("not_activated", (await host.GetAsync<LicenceDto>("licence")).State);
    }

    [Fact]
    public async Task Drafts_are_saved_listed_read_and_deleted()
    {
        var id = Guid.NewGuid();
        var expense = new ExpenseDraftContent("rent", 5000m, TenderDto.Cash, "Landlord", null, null);
        // A save with kind "invoice" and no content is refused. A valid expense save at version 0
        // creates the draft at version 1, and its title is built from the category and payee:
        // "rent" and "Landlord" give "Rent, Landlord".
        Assert.Equal((422, "validation.failed"), await StoreHostFixture.RefusalAsync(await Put($"drafts/{id}", new SaveDraftRequest("invoice", 0))));
        var draft = await host.PutAsync<DraftDto>($"drafts/{id}", new SaveDraftRequest("expense", 0, Expense: expense));
        Assert.Equal(("Rent, Landlord", 1), (draft.Title, draft.Version));
        draft = await host.PutAsync<DraftDto>($"drafts/{id}", new SaveDraftRequest("expense", 1, Expense: expense with { Amount = 6500m }));
        // The draft is at version 2 after the previous save, so saving again with version 1 is
        // refused as draft.stale.
        Assert.Equal((409, "draft.stale"), await StoreHostFixture.RefusalAsync(await Put($"drafts/{id}", new SaveDraftRequest("expense", 1, Expense: expense))));
        Assert.Contains(await host.GetAsync<List<DraftSummaryDto>>("drafts?kind=expense"), d => d.Id == id && d.Amount == 6500m);
        Assert.Equal(6500m, (await host.GetAsync<DraftDto>($"drafts/{id}")).Expense!.Amount);
        // Deleting needs the current version in the query. After the delete, reading the draft
        // gets 404.
        Assert.Equal(HttpStatusCode.NoContent, (await host.Api.DeleteAsync($"drafts/{id}?version={draft.Version}")).StatusCode);
        Assert.Equal(404, (await StoreHostFixture.RefusalAsync(await host.Api.GetAsync($"drafts/{id}"))).Status);
    }
}

/// <summary>Job 24's restore and the finish after it, across a restart of the store.</summary>
public sealed class RestoreJobTests(CloudStandIn cloud) : IClassFixture<CloudStandIn>
{
    /// <summary>
    /// Throws on a non-success status and then reads the body with the API's JSON options, taking
    /// it as non-null.
    /// </summary>
    static async Task<T> Read<T>(Task<HttpResponseMessage> call) =>
        (await (await call).EnsureSuccessStatusCode().Content.ReadFromJsonAsync<T>(ApiJson.Options))!;

    [Fact]
    public async Task A_restore_is_swapped_in_at_the_next_start_recovered_from_the_cloud_and_finished()
    {
        // A fresh directory holds the database file that both stores open, so the second store
        // starts on what the first one staged.
        var dir = Directory.CreateTempSubdirectory("privelio-restore-").FullName;
        var path = Path.Combine(dir, "store.db");
        // The first store is disposed at the end of this block, before the second opens the same
        // file.
        await using (var before = new FreshStore(databasePath: path))
        {
            var api = await before.SetUpAsync("MAIN");
            await Read<CloudStatusDto>(api.PostAsJsonAsync("cloud/pair", new PairStoreRequest(cloud.Url, "PAIR-1"), ApiJson.Options));
            await Read<BackupStatusDto>(api.PutAsJsonAsync("backups/password", new SetBackupPasswordRequest("Backup#Pass2026"), ApiJson.Options));
            var backup = await Read<BackupFileDto>(api.PostAsJsonAsync("backups", new { }, ApiJson.Options));
            await Read<CustomerDto>(api.PostAsJsonAsync("customers", new CustomerUpsertRequest("Bilal Ahmed", "03211234567", null, "retail", PriceTierDto.Retail, null), ApiJson.Options));
            await Read<SyncResultDto>(api.PostAsJsonAsync("cloud/sync", new { }, ApiJson.Options));   // the customer is on the cloud only

            // The backup file is read from the store's backup folder and uploaded as a raw stream,
            // with its name passed in the query.
            var folder = (await Read<BackupStatusDto>(api.GetAsync("backups"))).Folder;
            var upload = await Read<RestoreUploadDto>(api.PostAsync("backups/restore/upload?name=" + backup.Name,
                new StreamContent(File.OpenRead(Path.Combine(folder, backup.Name)))));
            // A wrong password is refused with restore.wrong_password. The right one unlocks a
            // preview that shows the backed-up business's name.
            Assert.Equal((422, "restore.wrong_password"), await StoreHostFixture.RefusalAsync(await api.PostAsJsonAsync("backups/restore/preview",
                new RestorePreviewRequest(null, upload.UploadId, "Wrong#Pass2026"), ApiJson.Options)));
            var preview = await Read<RestorePreviewDto>(api.PostAsJsonAsync("backups/restore/preview",
                new RestorePreviewRequest(null, upload.UploadId, "Backup#Pass2026"), ApiJson.Options));
            Assert.Equal(("Chaudhry Traders", true), (preview.BusinessName, preview.Unlocked));
            // The restore must be confirmed with the owner's password, and any other value is
            // refused. When confirmed, it is accepted with 202 and left pending, and cloud sync is
            // refused with 503 until the store restarts.
            Assert.Equal((422, "validation.failed"), await StoreHostFixture.RefusalAsync(await api.PostAsJsonAsync("backups/restore",
                new RestoreRequest(Guid.NewGuid(), preview.PreviewId, "not-my-password", null, null), ApiJson.Options)));
            var staged = await api.PostAsJsonAsync("backups/restore",
                new RestoreRequest(Guid.NewGuid(), preview.PreviewId, StoreHostFixture.OwnerPassword, null, null), ApiJson.Options);
            Assert.Equal(HttpStatusCode.Accepted, staged.StatusCode);
            Assert.Equal("pending", (await Read<RestoreStatusDto>(api.GetAsync("backups/restore"))).State);
            Assert.Equal(503, (await StoreHostFixture.RefusalAsync(await api.PostAsJsonAsync("cloud/sync", new { }, ApiJson.Options))).Status);
        }

        await using var after = new FreshStore(databasePath: path);   // the swap happens as the store starts
        // The database is now the backup, so the customer added after the backup was taken is
        // missing.
        var owner = await after.SignInAsync();
        Assert.DoesNotContain(await Read<List<CustomerDto>>(owner.GetAsync("customers")), c => c.Name == "Bilal Ahmed");
        // Finishing is refused with restore.recover_first until recovery from the cloud has run,
        // because the backup had been paired.
        var finish = await Read<RestoreFinishDto>(owner.GetAsync("restore/finish"));
        Assert.True(finish.Pending && finish.BackupWasPaired);
        Assert.Equal((422, "restore.recover_first"), await StoreHostFixture.RefusalAsync(await owner.PostAsJsonAsync("restore/finish",
            new FinishRestoreRequest("mark", []), ApiJson.Options)));

        // The store is paired again before recovery, so the events the first store sent up,
        // including the customer, can be pulled back down.
        await Read<CloudStatusDto>(owner.PostAsJsonAsync("cloud/pair", new PairStoreRequest(cloud.Url, "PAIR-1"), ApiJson.Options));
        var recovered = await Read<RestoreFinishDto>(owner.PostAsJsonAsync("restore/recover", new RecoverFromCloudRequest(), ApiJson.Options));
        Assert.Equal("done", recovered.Recovery.State);
        // settings are compared by a person, not put back: listed, then marked handled
        Assert.All(recovered.Recovery.Items, i => Assert.Equal("store.settings_snapshot", i.EventType));
        // Each listed settings item is marked handled, and the response shows it with a
        // HandledAtUtc time.
        foreach (var item in recovered.Recovery.Items)
            Assert.Contains((await Read<RestoreFinishDto>(owner.PostAsJsonAsync($"restore/recover/items/{item.Id}/handled", new { }, ApiJson.Options))).Recovery.Items,
                i => i.Id == item.Id && i.HandledAtUtc is not null);
        Assert.Contains(await Read<List<CustomerDto>>(owner.GetAsync("customers")), c => c.Name == "Bilal Ahmed");
        // Finishing now clears Pending. After that, a second recovery is refused with 409.
        Assert.False((await Read<RestoreFinishDto>(owner.PostAsJsonAsync("restore/finish", new FinishRestoreRequest("mark", []), ApiJson.Options))).Pending);
        Assert.Equal(409, (await StoreHostFixture.RefusalAsync(await owner.PostAsJsonAsync("restore/recover", new RecoverFromCloudRequest(), ApiJson.Options))).Status);
    }
}
