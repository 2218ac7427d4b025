using System.Collections.Concurrent;

namespace PriveLio.Application.Payments;

/// <summary>
/// One gateway call at a time for each payment, so a cancel cannot race a status check or a
/// notice for the same payment.
/// </summary>
public sealed class GatewayCallGate
{
    private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _gates = new();

    public async Task<IDisposable> EnterAsync(Guid intentId, CancellationToken ct)
    {
        var gate = _gates.GetOrAdd(intentId, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);
        return new Releaser(gate);
    }

    private sealed class Releaser(SemaphoreSlim gate) : IDisposable
    {
        private int _released;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _released, 1) == 0) gate.Release();
        }
    }
}

/// <summary>How often open payments are checked with their gateway, and how long a paid one may wait for its bill.</summary>
public sealed class PaymentIntentOptions
{
    public TimeSpan PollEvery { get; init; } = TimeSpan.FromSeconds(5);
    public TimeSpan PollAfterExpiryEvery { get; init; } = TimeSpan.FromSeconds(30);
    public TimeSpan StopPollingAfter { get; init; } = TimeSpan.FromMinutes(30);
    public TimeSpan ClaimWindow { get; init; } = TimeSpan.FromMinutes(10);
}
