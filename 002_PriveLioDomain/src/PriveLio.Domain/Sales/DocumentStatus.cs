/*
 * Whether a document is posted or voided, numbered 1 and 2.
 */
namespace PriveLio.Domain.Sales;

public enum DocumentStatus
{
    Posted = 1,
    Voided = 2,
}
