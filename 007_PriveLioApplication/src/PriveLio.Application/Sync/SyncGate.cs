namespace PriveLio.Application.Sync;

/// <summary>
/// Single-file the two sync sources so a manual "Sync now" does not race the background loop:
/// whichever runs second finds the gate taken. In-memory only.
/// </summary>
public sealed class SyncGate
{
    internal SemaphoreSlim Lock { get; } = new(1, 1);
}
