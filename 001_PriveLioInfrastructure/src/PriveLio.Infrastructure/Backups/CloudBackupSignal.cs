namespace PriveLio.Infrastructure.Backups;

/// <summary>
/// Wake-up signal for the cloud backup worker. At most one pending
/// wake-up is held at a time.
/// </summary>
public sealed class CloudBackupSignal
{
    private readonly SemaphoreSlim _wake = new(initialCount: 0, maxCount: 1);
    private readonly Lock _lock = new();

    /// <summary>No-op if already signaled.</summary>
    public void Wake()
    {
        using var _ = _lock.EnterScope();
        if (_wake.CurrentCount == 0)
        {
            _wake.Release();
        }
    }

    /// <summary>Waits until Wake() is called, the timeout elapses or
    /// the cancellation token fires. A zero or negative timeout
    /// returns false at once.</summary>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct)
    {
        if (timeout <= TimeSpan.Zero)
            return Task.FromResult(false);
        else
            return _wake.WaitAsync(timeout, ct);
    }
}
