namespace PriveLio.Application.Payments;

/// <summary>
/// Where a gateway transaction stands.
/// </summary>
public enum GatewayOutcome
{
    Pending,
    Paid,
    Failed,
    Cancelled,
    Expired,
}
