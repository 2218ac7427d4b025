using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.Json;
using PriveLio.Contracts.Releases;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.Services;

/// <summary>
/// Takes the store PC's till installer: checks the signed manifest against this till's own keys,
/// downloads the file and checks every byte, stages it under ProgramData and hands it to the
/// elevated update helper (<see cref="TillUpdateApplier"/>).
/// </summary>
public sealed class TillUpdater(StoreApi api)
{
    /// <summary>Why this till cannot take an update at all; null when it can.</summary>
    public static string? CannotUpdateReason(IReadOnlyList<EntitlementKey> keys) => keys.Count == 0
        ? "This till has no update keys (" + ReleaseKeys.FileName + " is missing), so it cannot check an update. Run the PriveLio installer on this PC instead."
        : null;

    public Task<TillUpdateDto> CheckAsync() => api.TillUpdateAsync();

    /// <summary>Downloads and verifies the offered installer into the verified folder.</summary>
    public async Task<UpdateManifest> StageAsync(TillUpdateDto offer, IReadOnlyList<EntitlementKey> keys, IProgress<long> progress, CancellationToken ct)
    {
        var installer = offer.Installer ?? throw new InvalidOperationException(offer.Unavailable ?? "The store PC has no update to give.");
        var manifest = UpdateVerifier.Verify(installer.Manifest, keys, ReleaseVersion.Parse(Installation.AppVersion));
        var file = manifest.Files.FirstOrDefault(f => f.Name == installer.FileName)
            ?? throw new GrantRejectedException("update.no_file", $"The signed release does not list {installer.FileName}.");
        var root = TillUpdatePaths.Root;
        var incoming = TillUpdatePaths.Incoming(root);
        Directory.CreateDirectory(incoming);
        var downloaded = Path.Combine(incoming, TillUpdatePaths.Installer);
        await api.DownloadTillInstallerAsync(downloaded, progress, ct);
        if (!await UpdateVerifier.FileMatchesAsync(downloaded, file, ct))
            throw new GrantRejectedException("update.file_mismatch", "The downloaded installer does not match the signed release.");
        var verified = TillUpdatePaths.Verified(root);
        if (Directory.Exists(verified)) Directory.Delete(verified, true);
        Directory.CreateDirectory(verified);
        File.Move(downloaded, Path.Combine(verified, TillUpdatePaths.Installer));
        await File.WriteAllTextAsync(Path.Combine(verified, TillUpdatePaths.Manifest),
            JsonSerializer.Serialize(new StagedManifest(installer.Manifest, offer.StoreServerVersion), TillUpdateApplier.Json), ct);
        return manifest;
    }

    /// <summary>Runs the update helper elevated (Windows asks) and returns what it recorded.</summary>
    public static async Task<TillUpdateStatus> RunHelperAsync(CancellationToken ct)
    {
        using var helper = Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--apply-update") { UseShellExecute = true, Verb = "runas" })
            ?? throw new InvalidOperationException("The update helper did not start.");
        await helper.WaitForExitAsync(ct);
        return TillUpdateStatus.Read(TillUpdatePaths.Root)
            ?? new TillUpdateStatus("failed", Installation.AppVersion, null, "The update helper did not say what it did.", DateTime.UtcNow);
    }

    /// <summary>Leaves, with a hidden waiter in this session that opens PriveLio again once the install is over.</summary>
    public static void ReopenWhenInstalled()
    {
        var status = TillUpdatePaths.Status(TillUpdatePaths.Root);
        var wait = $"while ((Get-Content -Raw '{status}' | ConvertFrom-Json).state -eq 'installing') {{ Start-Sleep 5 }}; Start-Process '{Environment.ProcessPath}'";
        Process.Start(new ProcessStartInfo("powershell.exe") { ArgumentList = { "-NoProfile", "-WindowStyle", "Hidden", "-Command", wait }, CreateNoWindow = true });
        System.Windows.Application.Current.Shutdown();
    }
}

/// <summary>
/// The elevated half (<c>--apply-update</c>): checks the staged installer once more and hands it
/// to a scheduled task that installs it as SYSTEM, then records the outcome.
/// </summary>
public static class TillUpdateApplier
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static async Task<int> RunAsSystemAsync()
    {
        var root = TillUpdatePaths.Root;
        var verified = TillUpdatePaths.Verified(root);
        var installer = Path.Combine(verified, TillUpdatePaths.Installer);
        try
        {
            var staged = JsonSerializer.Deserialize<StagedManifest>(await File.ReadAllTextAsync(Path.Combine(verified, TillUpdatePaths.Manifest)), Json)
                ?? throw new InvalidDataException("The staged manifest is empty.");
            var manifest = UpdateVerifier.Verify(staged.Signed, ReleaseKeys.Load(), ReleaseVersion.Parse(Installation.AppVersion));
            var secure = CreateAdminOnlyFolder();
            File.Copy(installer, Path.Combine(secure, TillUpdatePaths.Installer));
            installer = Path.Combine(secure, TillUpdatePaths.Installer);
            var matches = false;
            foreach (var file in manifest.Files) matches |= await UpdateVerifier.FileMatchesAsync(installer, file, CancellationToken.None);
            if (!matches)
                throw new GrantRejectedException("update.file_mismatch", "The staged installer does not match the signed release.");
            new TillUpdateStatus("installing", Installation.AppVersion, manifest.Version, null, DateTime.UtcNow).Write(root);
            var script = Path.Combine(secure, "install.ps1");
            await File.WriteAllTextAsync(script,
                $"$p = Start-Process -FilePath '{installer}' -ArgumentList '/quiet' -Wait -PassThru\n" +
                $"$s = Get-Content -Raw '{TillUpdatePaths.Status(root)}' | ConvertFrom-Json\n" +
                "$s.state = if ($p.ExitCode -eq 0) { 'installed' } else { 'failed' }\n" +
                "if ($p.ExitCode -ne 0) { $s.message = 'The installer ended with code ' + $p.ExitCode + '.' }\n" +
                $"$s | ConvertTo-Json | Set-Content '{TillUpdatePaths.Status(root)}'\n");
            var action = $"powershell.exe -NoProfile -ExecutionPolicy Bypass -File \"{script}\"";
            if (await SchtasksAsync("/Create", "/F", "/TN", TillUpdatePaths.TaskName, "/RU", "SYSTEM", "/SC", "ONLOGON", "/RL", "HIGHEST", "/TR", action) != 0
                || await SchtasksAsync("/Run", "/TN", TillUpdatePaths.TaskName) != 0)
                throw new InvalidOperationException("Windows did not accept the update task.");
            return 0;
        }
        catch (Exception e) when (e is GrantRejectedException or IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or FormatException or System.ComponentModel.Win32Exception)
        {
            new TillUpdateStatus("failed", Installation.AppVersion, null, e.Message, DateTime.UtcNow).Write(root);
            return 1;
        }
    }

    private static string CreateAdminOnlyFolder()
    {
        var security = new DirectorySecurity();
        security.SetAccessRuleProtection(true, false);
        foreach (var sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriveLio-update-" + Path.GetRandomFileName());
        security.CreateDirectory(path);
        return path;
    }

    private static async Task<int> SchtasksAsync(params string[] args)
    {
        using var run = Process.Start(new ProcessStartInfo("schtasks.exe", args) { CreateNoWindow = true, UseShellExecute = false })!;
        await run.WaitForExitAsync();
        return run.ExitCode;
    }
}
