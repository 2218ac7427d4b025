/*
 * Runs the store PC's update cycle through one UpdateState shared by every call in the process.
 * CheckNowAsync asks the cloud and keeps an offer only if its manifest verifies;
 * StartDownloadAsync runs DownloadAsync in the background; InstallAsync then backs up, records the
 * pending update and launches the installer. State fields change under state.Sync, except the
 * progress byte count, which also uses Interlocked, and checks wait on state.Gate. A verified
 * download also writes a till.json index beside the installer, which TillInstallerFileAsync reads
 * to offer tills that installer when its version matches. Update mode and window are stored
 * settings that carry a version number.
 */
using System.Text.Json;
using PriveLio.Application.Posting;
using PriveLio.Application.Settings;
using PriveLio.Application.Sync;
using PriveLio.Contracts.Releases;
using PriveLio.Contracts.V1;
using PriveLio.Domain.Common;
using Microsoft.EntityFrameworkCore;

namespace PriveLio.Application.Licensing;

/// <summary>Updates of the store PC, and the installer it hands on to its tills: check with the cloud, verify the
/// signed manifest, download to staging, check the file's SHA-256, then back up and start the installer.</summary>
public sealed class UpdateService(IStoreDb db, UnitOfWork uow, Audit audit, IUpdateClient client, UpdateOptions options,
    UpdateState state, IUpdateInstaller installer, LicenceService licence, IClock clock)
{
    /// <summary>
    /// The index file in Folder that describes the installer the tills may take.
    /// </summary>
    private const string TillFile = "till.json";
    /// <summary>
    /// The only modes SaveSettingsAsync accepts.
    /// </summary>
    private static readonly string[] Modes = ["manual", "prompt-before-installing", "install-when-idle"];
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// A configured CurrentVersion overrides the build's version.
    /// </summary>
    private string Current => options.CurrentVersion ?? UpdateOptions.BuildVersion;

    /// <summary>
    /// A non-empty configured folder wins; otherwise updates go to PriveLio/updates under the
    /// system temp folder.
    /// </summary>
    private string Folder => options.Folder is { Length: > 0 } f ? f : Path.Combine(Path.GetTempPath(), "PriveLio", "updates");

    /// <summary>Where the update stands in this process; read without the database.</summary>
    public UpdateStatusDto Status(Actor actor)
    {
        // The lock gives a consistent snapshot. DownloadedBytes is read with Interlocked because
        // the progress callback writes it outside the lock, and Waiting is shown ahead of Message.
        lock (state.Sync)
        {
            var o = state.Offer;
            var available = o is null ? null : new AvailableUpdateDto(o.Manifest.Version, options.Channel,
                "PriveLio " + o.Manifest.Version, o.Manifest.ReleasedAtUtc, false, false, o.File.Name, o.File.Size,
                o.File.Sha256, o.Notes, null, state.ReadyPath is not null);
            return new UpdateStatusDto(Current, options.Channel, state.State, state.CheckedAtUtc,
                state.Waiting ?? state.Message ?? string.Empty, available, Interlocked.Read(ref state.DownloadedBytes),
                installer.CannotInstallReason is null, installer.CannotInstallReason, state.CheckedWith);
        }
    }

    public async Task<UpdateStatusDto> StatusAsync(Actor actor, CancellationToken ct)
    {
        // Adds the stored settings and the last update outcome; Last stays null unless both the
        // outcome and its time are set.
        var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
        return Status(actor) with
        {
            Settings = new UpdateSettingsDto(s.UpdateMode, UpdateWindow.Format(s.UpdateWindowStartMinutes),
                UpdateWindow.Format(s.UpdateWindowEndMinutes), options.QuietMinutes, s.UpdateSettingsVersion),
            Last = s.LastUpdateOutcome is null || s.LastUpdateAtUtc is null ? null
                : new LastUpdateDto(s.LastUpdateFrom ?? string.Empty, s.LastUpdateTo ?? string.Empty, s.LastUpdateOutcome,
                    s.LastUpdateAtUtc.Value, s.LastUpdateAutomatic, s.LastUpdateMessage),
        };
    }

    public async Task<UpdateStatusDto> SaveSettingsAsync(Actor actor, SaveUpdateSettingsRequest r, CancellationToken ct)
    {
        actor.Require("store.configure");
        // Every field is checked before throwing, so one response reports all bad fields.
        var bad = new Dictionary<string, object?>();
        if (!Modes.Contains(r.Mode)) bad["mode"] = "Choose manual, ask before installing, or install when the shop is quiet.";
        if (!UpdateWindow.TryParse(r.WindowStart, out var start)) bad["windowStart"] = "Enter a time like 23:00.";
        if (!UpdateWindow.TryParse(r.WindowEnd, out var end)) bad["windowEnd"] = "Enter a time like 05:00.";
        if (bad.Count > 0) throw new DomainException("validation.failed", "Please correct the highlighted fields.", bad);

        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            // The stored and submitted versions are passed to Expect before anything changes, and
            // the version is incremented after each save.
            ProductSettingsService.Expect(s.UpdateSettingsVersion, r.Version);
            // The old values are captured before the tuple assignment so the audit record holds
            // both sides.
            var before = new { s.UpdateMode, s.UpdateWindowStartMinutes, s.UpdateWindowEndMinutes };
            (s.UpdateMode, s.UpdateWindowStartMinutes, s.UpdateWindowEndMinutes) = (r.Mode, start, end);
            s.UpdateSettingsVersion++;
            audit.Record(actor, actor.TenantId, "settings.updates", "store_settings", s.TenantId, before,
                new { s.UpdateMode, s.UpdateWindowStartMinutes, s.UpdateWindowEndMinutes });
            return true;
        }, ct);
        return await StatusAsync(actor, ct);
    }

    public async Task<UpdateStatusDto> CheckAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        await CheckNowAsync(ct);
        return await StatusAsync(actor, ct);
    }

    /// <summary>Asks the cloud for a newer release and keeps it only once its manifest verifies.
    /// The host also runs it unattended every <see cref="UpdateOptions.CheckIntervalHours"/>.</summary>
    public async Task CheckNowAsync(CancellationToken ct)
    {
        // The gate is released in finally, even when the check throws an exception not caught
        // below.
        await state.Gate.WaitAsync(ct);
        try
        {
            var s = await db.StoreSettings.AsNoTracking().SingleAsync(ct);
            var grant = await licence.CurrentGrantAsync(ct);
            // No grant or no CareUntilUtc means the cloud is asked with a null care date.
            var care = grant?.CareUntilUtc is { } c ? clock.CalendarDate(c) : (DateOnly?)null;
            // The stored cloud URL wins when non-empty, then the configured one, then the default.
            var cloud = new Uri(s.CloudUrl is { Length: > 0 } u ? u : options.CloudUrl ?? UpdateOptions.DefaultCloud);
            string message;
            VerifiedUpdate? offer = null;
            try
            {
                var answer = await client.CheckAsync(cloud, Current, options.Channel, s.StoreHostDeviceId.ToString(), care, ct);
                if (answer.Update is { } u2)
                {
                    var manifest = UpdateVerifier.Verify(u2.Manifest, licence.Trusted(s), ReleaseVersion.Parse(Current));
                    // Picks the manifest file named by the download; if none matches, the
                    // manifest's first file is used.
                    var file = manifest.Files.FirstOrDefault(f => f.Name == u2.Download.Filename) ?? manifest.Files[0];
                    offer = new VerifiedUpdate(manifest, u2.Manifest, file, u2.Notes, new Uri(u2.Download.Url));
                    message = $"PriveLio {manifest.Version} is available.";
                }
                else message = $"PriveLio {Current} is the latest version.";
            }
            catch (GrantRejectedException e) { message = e.Message + " Nothing was downloaded."; }
            catch (CloudRefusedException e) { message = e.Message; }
            catch (CloudUnreachableException e) { message = e.Message; }

            lock (state.Sync)
            {
                state.CheckedAtUtc = clock.UtcNow;
                state.CheckedWith = "direct";
                state.Message = message;
                state.Waiting = null;
                // A new version replaces the offer and resets ReadyPath, progress and state to
                // available. The same version found again leaves a running or finished download
                // alone. With no offer, only available or failed go back to idle.
                if (offer is not null && state.Offer?.Manifest.Version != offer.Manifest.Version)
                    (state.Offer, state.ReadyPath, state.State, state.DownloadedBytes) = (offer, null, "available", 0);
                else if (offer is null && state.State is "available" or "failed")
                    (state.Offer, state.State) = (null, "idle");
            }
        }
        finally { state.Gate.Release(); }
    }

    /// <summary>Starts the download in the background; the status shows its progress.</summary>
    public async Task<UpdateStatusDto> StartDownloadAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        lock (state.Sync)
        {
            var offer = state.Offer ?? throw new DomainException("update.none", "There is no update to download. Check for updates first.");
            // While downloading or ready, a second call starts nothing; from available or failed
            // it restarts at zero bytes.
            if (state.State is not ("downloading" or "ready"))
            {
                (state.State, state.Message, state.DownloadedBytes) = ("downloading", $"Downloading PriveLio {offer.Manifest.Version}…", 0);
                // The task is not awaited and DownloadAsync uses CancellationToken.None, so the
                // download outlives the request that started it.
                state.Download = Task.Run(() => DownloadAsync(offer));
            }
        }
        return await StatusAsync(actor, ct);
    }

    private async Task DownloadAsync(VerifiedUpdate offer)
    {
        var path = Path.Combine(Folder, offer.File.Name);
        // The file is written to a .part path and moved into place only after its hash matches, so
        // the final name only ever holds a matching file.
        var staging = path + ".part";
        try
        {
            Directory.CreateDirectory(Folder);
            await client.DownloadAsync(offer.DownloadUrl, staging,
                new Progress<long>(n => Interlocked.Exchange(ref state.DownloadedBytes, n)), CancellationToken.None);
            if (!await UpdateVerifier.FileMatchesAsync(staging, offer.File, CancellationToken.None))
            {
                File.Delete(staging);
                throw new IOException("The downloaded file does not match the signed manifest, so it was thrown away.");
            }
            // overwrite replaces an earlier file of the same name.
            File.Move(staging, path, overwrite: true);
            // The tills take this installer once the store PC runs the same version.
            await File.WriteAllTextAsync(Path.Combine(Folder, TillFile), JsonSerializer.Serialize(
                new TillInstallerDto(offer.Manifest.Version, offer.File.Name, offer.File.Size, offer.File.Sha256, offer.Signed), Json));
            lock (state.Sync) (state.ReadyPath, state.State, state.Message) = (path, "ready", $"PriveLio {offer.Manifest.Version} is ready to install.");
        }
        catch (Exception e)
        {
            // Any failure, including a hash mismatch, ends in the failed state with the
            // exception's message as status.
            lock (state.Sync) (state.State, state.Message) = ("failed", e.Message);
        }
    }

    /// <summary>Backs the data up, notes the pending update, and starts the installer.</summary>
    public async Task<UpdateStatusDto> InstallAsync(Actor actor, CancellationToken ct)
    {
        actor.Require("store.configure");
        VerifiedUpdate offer;
        string path;
        lock (state.Sync)
        {
            // Offer and path are copied under the lock; the slow steps below then run on those
            // copies without it.
            if (state.State != "ready" || state.Offer is null || state.ReadyPath is null)
                throw new DomainException("update.not_ready", "Download the update before installing it.");
            (offer, path) = (state.Offer, state.ReadyPath);
        }
        // A refusal is kept as Waiting, which Status shows in place of Message.
        if (installer.CannotInstallReason is { } reason)
        {
            lock (state.Sync) state.Waiting = reason;
            throw new DomainException("update.cannot_install", reason);
        }

        // The order is backup, pending file, settings row, state, launch; if one step throws, none
        // of the later ones run and the installer is not started.
        var backup = await installer.BackupAsync("before-" + offer.Manifest.Version, ct);
        var pending = new PendingUpdate(Current, offer.Manifest.Version, clock.UtcNow, backup);
        await File.WriteAllTextAsync(Path.Combine(Folder, UpdateFiles.Pending), JsonSerializer.Serialize(pending, Json), ct);
        await uow.WriteAsync(async () =>
        {
            var s = await db.StoreSettings.SingleAsync(ct);
            (s.LastUpdateFrom, s.LastUpdateTo, s.LastUpdateAtUtc, s.LastUpdateAutomatic) = (pending.From, pending.To, pending.StartedAtUtc, false);
            (s.LastUpdateOutcome, s.LastUpdateMessage) = ("installing", null);
            audit.Record(actor, actor.TenantId, "system.update", "store_settings", s.TenantId, null, new { pending.From, pending.To, pending.Backup });
            return true;
        }, ct);
        lock (state.Sync) (state.State, state.Message, state.Waiting) = ("installing", $"Installing PriveLio {offer.Manifest.Version}. The store server restarts by itself.", null);
        installer.Launch(path, "/quiet");
        return await StatusAsync(actor, ct);
    }

    /// <summary>What a till may take: the installer of the version this store PC runs.</summary>
    public async Task<TillUpdateDto> TillOfferAsync(CancellationToken ct)
    {
        // When no matching installer is found, Installer is null and the message tells the till to
        // wait for the store PC.
        var found = await TillInstallerFileAsync(ct);
        return new TillUpdateDto(Current, options.MinimumClient, found?.Installer,
            found is null ? $"The store PC has no installer for PriveLio {Current}. Update the store PC from PriveLio first." : null);
    }

    public async Task<(string Path, TillInstallerDto Installer)?> TillInstallerFileAsync(CancellationToken ct)
    {
        var index = Path.Combine(Folder, TillFile);
        if (!File.Exists(index)) return null;
        var installerDto = JsonSerializer.Deserialize<TillInstallerDto>(await File.ReadAllTextAsync(index, ct), Json);
        // An index for any version other than Current yields null, so tills are offered nothing
        // until the store PC runs that version.
        if (installerDto is null || installerDto.Version != Current) return null;
        var file = new FileInfo(Path.Combine(Folder, installerDto.FileName));
        // Only existence and size are compared here, not the SHA-256.
        return file.Exists && file.Length == installerDto.Size ? (file.FullName, installerDto) : null;
    }
}
