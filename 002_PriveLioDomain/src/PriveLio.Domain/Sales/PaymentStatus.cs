/*
 * Payment states, recorded or pending verification, numbered 1 and 2.
 */
namespace PriveLio.Domain.Sales;

public enum PaymentStatus
{
    Recorded = 1,

    PendingVerification = 2,
}
