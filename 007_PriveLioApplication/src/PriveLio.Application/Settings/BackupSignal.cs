/*
 * Lets a shift closing wake a waiting backup loop. ShiftClosed sets a flag and releases a
 * semaphore with at most one permit, so repeated signals merge into one wake, and the flag is read
 * and cleared by TakeShiftClosed. A timeout of zero or less returns false without waiting.
 */
namespace PriveLio.Application.Settings;

public sealed class BackupSignal
{
    private int _shiftClosed;
    private readonly SemaphoreSlim _wake = new(0, 1);
    private readonly Lock _lock = new();

    public void ShiftClosed()
    {
        Interlocked.Exchange(ref _shiftClosed, 1);
        // The lock makes the count check and the release one step, so the release never goes past
        // the maximum of one permit.
        using var _ = _lock.EnterScope();
        if (_wake.CurrentCount == 0) _wake.Release();
    }

    public bool TakeShiftClosed() => Interlocked.Exchange(ref _shiftClosed, 0) == 1;

    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct) =>
        timeout <= TimeSpan.Zero
            ? Task.FromResult(false)
            : _wake.WaitAsync(timeout, ct);
}
