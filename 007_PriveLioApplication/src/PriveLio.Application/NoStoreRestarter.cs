namespace PriveLio.Application;

/// <summary>
/// The head-less default: no Windows service to recycle, so a restore on this server cannot finish on its own — the
/// operator is pointed at the next start.
/// </summary>
public sealed class NoStoreRestarter : IStoreRestarter
{
    public string CannotRestartReason =>
        "This store server is not the PriveLio Windows service: close it and start it again to finish the restore.";

    /// <summary>How many restarts were asked.</summary>
    public int Restarts { get; private set; }

    public void Restart() => Restarts++;
}
