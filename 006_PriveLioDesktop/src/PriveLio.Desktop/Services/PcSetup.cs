using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace PriveLio.Desktop.Services;

/// <summary>One PC's outcome from setting up the shop's computer services.</summary>
/// <param name="Outcome">What the shop can now do.</param>
/// <param name="Message">What the shopkeeper is told when the PC is not simply done; null when it is.</param>
public sealed record PcSetupResult(PcSetupOutcome Outcome, string? Message = null)
{
    /// <summary>The PC has a store server - done, or installed and still starting.</summary>
    public bool IsSetUp => Outcome is PcSetupOutcome.Done or PcSetupOutcome.StoreServerSlow;
}

/// <summary>Runs the installer's setup script for the role this PC has - the store server or a
/// till - and reports its outcome.</summary>
public static class PcSetup
{
    /// <summary>The per-machine data folder: where the answer file and the installer's logs live.</summary>
    public static string DataRoot => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PriveLio");

    /// <summary>The installation's log.</summary>
    public static string InstallLog => Path.Combine(DataRoot, "logs", "install.log");

    /// <summary>Where the script leaves how it ended.</summary>
    public static string AnswerFile => Path.Combine(DataRoot, "logs", "pc-setup.json");

    /// <summary>Windows PowerShell, which runs the setup script.</summary>
    public static string PowerShell => Path.Combine(Environment.SystemDirectory,
        "WindowsPowerShell", "v1.0", "powershell.exe");

    /// <summary>The script's arguments.</summary>
    /// <param name="installDir">Where this copy of PriveLio is installed.</param>
    /// <param name="version">The installed version.</param>
    /// <param name="role">"store" or "till".</param>
    /// <param name="tills">Store only: whether extra tills are switched on.</param>
    /// <param name="runId">This call's identifier, which the script echoes into the answer file.</param>
    public static string Arguments(string installDir, string version, string role, bool tills, string runId)
    {
        if (role is not ("store" or "till"))
            throw new ArgumentOutOfRangeException(nameof(role), role, "store or till");

        var dir = installDir.TrimEnd('\\');
        var script = Path.Combine(dir, "scripts", "setup.ps1");
        return $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden " +
               $"-File \"{script}\" -InstallDir \"{dir}\" -Version \"{version}\" -Type {role}" +
               (role == "store" ? " -Tills " + (tills ? "on" : "off") : string.Empty) +
               $" -FromApp -RunId {runId}";
    }

    /// <summary>Why this copy cannot run its PC's setup, when a file it needs is missing; null when
    /// nothing is.</summary>
    public static string? MissingFiles(string installDir, string role)
    {
        if (!File.Exists(Path.Combine(installDir, "scripts", "setup.ps1")))
            return "PriveLio's setup files are missing on this PC. Run the PriveLio installer again, then open PriveLio.";
        if (role == "store" && !File.Exists(Path.Combine(installDir, "app", "storehost", "PriveLio.StoreHost.exe")))
            return "This PC was installed as an extra till, without the store server. Run the PriveLio installer " +
                   "again on this PC and choose Store PC (main computer).";
        return null;
    }

    /// <summary>True when the shop's data folder exists and holds anything, or cannot be read.</summary>
    public static bool HoldsStoreData(string? dataRoot = null)
    {
        var store = Path.Combine(dataRoot ?? DataRoot, "store");
        try
        {
            return Directory.Exists(store) && Directory.EnumerateFileSystemEntries(store).Any();
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or System.Security.SecurityException)
        {
            // Cannot tell - say a store.
            return true;
        }
    }

    /// <summary>The answer this run's script recorded, or null when there is none.</summary>
    /// <remarks>The file is only this run's answer when it names this run's identifier. A file that
    /// cannot be read is the same as no answer.</remarks>
    public static string? ReadAnswer(string file, string runId)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            var root = doc.RootElement;
            return root.TryGetProperty("run", out var id) && id.GetString() == runId &&
                   root.TryGetProperty("message", out var message)
                ? message.GetString() is { Length: > 0 } words ? words : null
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>Translates the script's exit code into words a shopkeeper can act on. <paramref
    /// name="words"/> is the answer file's account and wins over the generic text where the script
    /// named the reason itself.</summary>
    public static PcSetupResult FromExitCode(int code, string? words = null)
    {
        return code switch
        {
            0 => new PcSetupResult(PcSetupOutcome.Done),
            2 or 5 => new PcSetupResult(PcSetupOutcome.StoreServerSlow,
                "The store server is installed but had not answered after two minutes. It may still be " +
                "preparing; PriveLio keeps trying."),
            // Preflight: nothing written.
            12 => Blocked(words ?? "There is not enough free disk space on this PC for the shop's data " +
                "and its first backups. Free some space (empty the Recycle Bin, remove old downloads), then try again."),
            13 => Blocked(words ?? "A port the store server needs on this PC is used by another program; " +
                "install.log names it. Close that program (or untick extra tills if it is their port), then try again."),
            18 => Blocked(words ?? "A PriveLio store server that Setup did not install is running on this PC. " +
                "Close it, or restart the PC, then try again."),
            _ => new PcSetupResult(PcSetupOutcome.Failed,
                $"Setting up this PC did not finish (code {code}), so PriveLio asks again. The details are in " +
                $"{InstallLog}; try once more, and call PriveLio support if it keeps happening.")
        };
    }

    private static PcSetupResult Blocked(string words) => new(PcSetupOutcome.Blocked,
        words.Contains("Nothing was changed", StringComparison.Ordinal) ? words : words + " Nothing was changed.");

    /// <summary>What the shopkeeper is told when Windows' permission prompt was declined.</summary>
    public static readonly PcSetupResult WindowsRefused = new(PcSetupOutcome.Refused,
        "Windows did not get permission, so nothing was changed. Press the button again and choose Yes " +
        "when Windows asks. On a PC where you are not an administrator, someone who is types their " +
        "password there.");

    /// <summary>Runs the setup elevated and waits for it, so the PC reports its own state.</summary>
    public static async Task<PcSetupResult> RunAsync(string role, bool tills)
    {
        try
        {
            var installDir = Installation.InstallDir;
            if (installDir is null)
                return new PcSetupResult(PcSetupOutcome.Failed,
                    "This copy of PriveLio was not put on this PC by the PriveLio installer, so it cannot set the " +
                    "PC up. Run the PriveLio installer.");

            var missing = MissingFiles(installDir, role);
            if (missing is not null)
                return new PcSetupResult(PcSetupOutcome.Failed, missing);

            // One identifier per run, so the answer file is only read as this call's own.
            var runId = Guid.NewGuid().ToString("N");
            var start = new ProcessStartInfo(PowerShell,
                Arguments(installDir, Installation.AppVersion, role, tills, runId))
            {
                UseShellExecute = true,
                Verb = "runas",
                WindowStyle = ProcessWindowStyle.Hidden,
            };

            using var process = Process.Start(start);
            if (process is null)
                return new PcSetupResult(PcSetupOutcome.Failed,
                    "Windows could not start PriveLio's setup. Restart the PC and try again.");

            await process.WaitForExitAsync();
            return FromExitCode(process.ExitCode, ReadAnswer(AnswerFile, runId));
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // The elevation prompt was declined.
            return WindowsRefused;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            return new PcSetupResult(PcSetupOutcome.Failed,
                $"Windows could not start PriveLio's setup ({ex.Message}). Restart the PC and try again.");
        }
        finally
        {
            // Re-read the installation's state after setup.
            Installation.Refresh();
        }
    }
}
