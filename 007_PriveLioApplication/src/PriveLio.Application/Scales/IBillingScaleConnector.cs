using PriveLio.Domain.Scales;
using PriveLio.Hardware.Scales.Dahua;

namespace PriveLio.Application.Scales;

/// <summary>
/// Connects to a billing scale.
/// </summary>
public interface IBillingScaleConnector
{
    /// <summary>
    /// Open the link for one scale record.
    /// </summary>
    IDahuaTmLink Open(BillingScale scale);
}
