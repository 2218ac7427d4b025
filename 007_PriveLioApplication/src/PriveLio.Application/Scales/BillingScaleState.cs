using System.Collections.Concurrent;
using PriveLio.Hardware.Scales.Dahua;

namespace PriveLio.Application.Scales
{
    /// <summary>
    /// Billing scale polling knobs.
    /// </summary>
    public sealed class BillingScaleOptions
    {
        /// <summary>
        /// How often the service wakes to run a scale cycle.
        /// </summary>
        public TimeSpan Tick { get; set; } = TimeSpan.FromSeconds(20);

        /// <summary>
        /// How long a send/collect cycle waits for a scale that is busy.
        /// </summary>
        public TimeSpan BusyWait { get; set; } = TimeSpan.FromSeconds(60);

        /// <summary>
        /// Options for the links to Dahua scales.
        /// </summary>
        public DahuaTmLinkOptions Link { get; set; } = DahuaTmLinkOptions.Default;

        /// <summary>
        /// The port the finder uses.
        /// </summary>
        public int FindPort { get; set; } = 4001;

        /// <summary>
        /// How long the finder waits for a scale to answer.
        /// </summary>
        public TimeSpan FindTimeout { get; set; } = TimeSpan.FromSeconds(2);

        /// <summary>
        /// The only addresses the finder asks, when set.
        /// </summary>
        public IReadOnlyList<string> FindOnly { get; set; }
    }

    /// <summary>
    /// The simulated scales themselves, one per scale row, shared by everything
    /// in this process that asks for them.
    /// </summary>
    public sealed class BillingScaleSimulators
    {
        private readonly ConcurrentDictionary<Guid, DahuaTmSimulator> _scales = new ConcurrentDictionary<Guid, DahuaTmSimulator>();

        /// <summary>
        /// Returns the simulated scale for a row, creating it on first use.
        /// </summary>
        public DahuaTmSimulator For(Guid scaleId)
        {
            return _scales.GetOrAdd(scaleId, _ => new DahuaTmSimulator());
        }
    }
}
