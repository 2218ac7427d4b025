/*
 * Why a payment is made: settling, advancing, or refunding an advance.
 */
namespace PriveLio.Domain.Accounting;

public enum PaymentPurpose
{
    Settlement = 1,
    Advance = 2,
    AdvanceRefund = 3,
}
