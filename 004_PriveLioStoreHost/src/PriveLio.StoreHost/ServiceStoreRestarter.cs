using System.Diagnostics;
using PriveLio.Application;

namespace PriveLio.StoreHost;

/// <summary>Restarts the headless host as a Windows service: a detached PowerShell helper waits
/// for the restore response to leave, then restarts the service.</summary>
internal sealed class ServiceStoreRestarter(ILogger<ServiceStoreRestarter> log) : IStoreRestarter
{
    public string? CannotRestartReason => null;

    public void Restart()
    {
        log.LogWarning("Restarting the PriveLio StoreHost service to finish a restore");
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory,
                "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command " +
            "\"Start-Sleep -Seconds 2; Restart-Service -Name PriveLioStoreHost -Force\"")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using Process _ = Process.Start(psi) ?? throw new InvalidOperationException("The restart helper did not start.");
    }
}
