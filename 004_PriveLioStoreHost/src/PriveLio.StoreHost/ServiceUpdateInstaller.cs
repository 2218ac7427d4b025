using System.Diagnostics;
using PriveLio.Application.Licensing;
using PriveLio.Infrastructure;

namespace PriveLio.StoreHost;

/// <summary>The headless host's way of installing: start the installer so it may replace
/// the service's files. The data is backed up first — the one backup a running service can take
/// safely, taken in the service's own database connections.</summary>
internal sealed class ServiceUpdateInstaller(StoreDatabase database,
        ILogger<ServiceUpdateInstaller> log) : IUpdateInstaller
{
    public string? CannotInstallReason => null;

    public async Task<string?> BackupAsync(string label, CancellationToken ct)
        => await database.BackupAsync(label, ct);

    public void Launch(string installerPath, string arguments)
    {
        log.LogWarning("Starting the PriveLio installer {Path} {Arguments}; this service stops while it runs",
            installerPath, arguments);
        var psi = new ProcessStartInfo(installerPath, arguments)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = Path.GetDirectoryName(installerPath)
        };
        using Process _ = Process.Start(psi) ?? throw new InvalidOperationException(
            $"The installer {installerPath} did not start.");
    }
}
