using PriveLio.Application;

namespace PriveLio.StoreHost;

/// <summary>Restart for an interactive console run (not the Windows service): stop after the
/// response has been delivered, so the store software goes down and the operator restarts it.</summary>
internal sealed class StoppingStoreRestarter(IHostApplicationLifetime lifetime) : IStoreRestarter
{
    public string? CannotRestartReason =>
        "This store server is not the PriveLio Windows service: it stops now; start it again to finish the restore.";

    public void Restart() => Task.Run(async () =>
    {
        await Task.Delay(TimeSpan.FromSeconds(2));   // let the restore response leave the building
        lifetime.StopApplication();
    });
}
