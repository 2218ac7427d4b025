using System.Diagnostics.CodeAnalysis;

namespace PriveLio.Application.Licensing;

// The stand-in for when this process cannot install at all: run on a desktop, in the background, from tests.
// Launching throws, so the reason reaches the operator.
public sealed class NoUpdateInstaller : IUpdateInstaller
{
    public string CannotInstallReason => "This store server is not running as the PriveLio Windows service, " +
        "so it cannot run the installer itself.";

    [SuppressMessage("Design", "CA1065:Do not raise exceptions in unexpected locations",
        Justification = "The exception IS the check, reachable only through CanInstall being false — and it is what " +
        "reaches the operator, as the reason the install will wait. A return value could be ignored.")]
    public void Launch(string installerPath, string arguments)
        => throw new InvalidOperationException(CannotInstallReason);

    // Nothing to snapshot where nothing can be installed, so there is nothing to recover.
    public Task<string?> BackupAsync(string label, CancellationToken ct)
        => Task.FromResult<string?>(null);
}
