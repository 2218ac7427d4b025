namespace PriveLio.Application.Payments;

/// <summary>
/// What a JazzCash status answer amounts to.
/// </summary>
public enum JazzCashKind
{
    Paid,
    Pending,
    Declined,
    CustomerCancelled,
    TimedOut,
    MerchantSetup,
    NotProcessed,
    Unknown,
}
