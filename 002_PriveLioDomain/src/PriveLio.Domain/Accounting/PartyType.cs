/*
 * Which side a party is on: customer or supplier.
 */
namespace PriveLio.Domain.Accounting;

public enum PartyType
{
    Customer = 1,
    Supplier = 2,
}
