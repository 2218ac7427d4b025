/*
 * Wakes a sync loop when the outbox or the network changes. The semaphore holds at most one
 * permit, so a burst of signals produces one wake. Only network changes set a flag, which
 * TakeNetworkChange reads and clears. A timeout of zero or less returns false without waiting.
 */
namespace PriveLio.Application.Sync;

public sealed class SyncSignal
{
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly Lock _lock = new();
    private int _network;

    public void OutboxChanged() => Release();

    public void NetworkChanged()
    {
        Interlocked.Exchange(ref _network, 1);
        Release();
    }

    public bool TakeNetworkChange() => Interlocked.Exchange(ref _network, 0) == 1;

    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) =>
        timeout <= TimeSpan.Zero
            ? Task.FromResult(false)
            : _wake.WaitAsync(timeout, ct);

    private void Release()
    {
        // The lock makes the count check and the release one step, so the release never goes past
        // the maximum of one permit.
        using var _ = _lock.EnterScope();
        if (_wake.CurrentCount == 0) _wake.Release();
    }
}
