/*
 * Negative stock policy with one member, Disallow, numbered 1.
 */
namespace PriveLio.Domain.Store;

public enum NegativeStockPolicy
{
    Disallow = 1,
}
