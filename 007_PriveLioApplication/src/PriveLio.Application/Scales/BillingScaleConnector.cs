using PriveLio.Domain.Scales;
using PriveLio.Hardware.Scales.Dahua;

namespace PriveLio.Application.Scales
{
    /// <summary>
    /// Builds the link that a scale row describes.
    /// </summary>
    /// <remarks>
    /// The connection string decides the concrete link: <c>tcp</c> opens a socket
    /// to the scale, <c>serial</c> opens its COM port. Any other value gets the
    /// simulated link.
    /// </remarks>
    public sealed class BillingScaleConnector : IBillingScaleConnector
    {
        private readonly BillingScaleSimulators _simulators;
        private readonly BillingScaleOptions _options;

        /// <summary>
        /// Creates a connector over the shared simulators and the configured link options.
        /// </summary>
        public BillingScaleConnector(BillingScaleSimulators simulators, BillingScaleOptions options)
        {
            _simulators = simulators;
            _options = options;
        }

        /// <summary>
        /// Opens a link for a scale. The caller owns it and disposes it when done.
        /// </summary>
        public IDahuaTmLink Open(BillingScale scale)
        {
            if (string.Equals(scale.Connection, "tcp", StringComparison.Ordinal))
            {
                return new DahuaTmTcpLink(scale.Host ?? string.Empty, scale.Port, _options.Link);
            }

            if (string.Equals(scale.Connection, "serial", StringComparison.Ordinal))
            {
                return new DahuaTmSerialLink(scale.ComPort ?? string.Empty, scale.BaudRate, _options.Link);
            }

            return new DahuaTmSimulatorLink(_simulators.For(scale.Id));
        }
    }
}
