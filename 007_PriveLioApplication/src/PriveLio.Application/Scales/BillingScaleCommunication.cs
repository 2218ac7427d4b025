using System.Collections.Concurrent;

namespace PriveLio.Application.Scales
{
    /// <summary>
    /// Keeps two callers in this process from talking to the same scale at once.
    /// </summary>
    public sealed class BillingScaleLocks
    {
        private readonly ConcurrentDictionary<Guid, SemaphoreSlim> _locks = new ConcurrentDictionary<Guid, SemaphoreSlim>();

        /// <summary>
        /// Waits for exclusive use of a scale and returns the way to let it go.
        /// </summary>
        /// <remarks>Null when the scale stayed busy for longer than the wait.</remarks>
        public async Task<IDisposable> TryEnterAsync(Guid scaleId, TimeSpan wait, CancellationToken ct)
        {
            var gate = _locks.GetOrAdd(scaleId, _ => new SemaphoreSlim(1, 1));

            return await gate.WaitAsync(wait, ct) ? new Releaser(gate) : null;
        }

        private sealed class Releaser : IDisposable
        {
            private readonly SemaphoreSlim _gate;
            private int _done;

            public Releaser(SemaphoreSlim gate)
            {
                _gate = gate;
            }

            public void Dispose()
            {
                if (Interlocked.Exchange(ref _done, 1) == 0)
                {
                    _gate.Release();
                }
            }
        }
    }

    /// <summary>
    /// Wakes the billing scale service when a scale row has changed.
    /// </summary>
    public sealed class BillingScaleSignal
    {
        private readonly SemaphoreSlim _wake = new SemaphoreSlim(0, 1);

        /// <summary>
        /// Asks the service to wake early and re-read the table.
        /// </summary>
        public void Changed()
        {
            try
            {
                if (_wake.CurrentCount == 0)
                {
                    _wake.Release();
                }
            }
            catch (SemaphoreFullException)
            {
                // Already asked once; one wake covers however many saves went before it.
            }
        }

        /// <summary>
        /// Waits until something asks the service to look again, or until the timeout passes.
        /// </summary>
        public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken ct)
        {
            return _wake.WaitAsync(timeout, ct);
        }
    }

    /// <summary>
    /// What the service remembers between cycles, where a value does not belong in the table.
    /// </summary>
    public sealed class BillingScaleMemory
    {
        /// <summary>
        /// What one scale is doing between cycles.
        /// </summary>
        public sealed class State
        {
            /// <summary>
            /// Gets or sets whether the last cycle with this scale ended with an exchange having succeeded.
            /// </summary>
            public bool Connected { get; set; }

            /// <summary>
            /// Gets or sets when data may next be sent to the scale.
            /// </summary>
            public DateTime NextSendAtUtc { get; set; }

            /// <summary>
            /// Gets or sets the failures since the last exchange that worked.
            /// </summary>
            public int SendFailures { get; set; }

            /// <summary>
            /// Gets or sets when data may next be collected from the scale.
            /// </summary>
            public DateTime NextCollectAtUtc { get; set; }
        }

        private readonly ConcurrentDictionary<Guid, State> _states = new ConcurrentDictionary<Guid, State>();

        /// <summary>
        /// Returns the memory of one scale, starting it when it has none yet.
        /// </summary>
        public State For(Guid scaleId)
        {
            return _states.GetOrAdd(scaleId, _ => new State());
        }
    }
}
