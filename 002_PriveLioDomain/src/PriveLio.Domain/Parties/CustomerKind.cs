/*
 * Customer kinds numbered 1, 3 and 4, with 2 left unused.
 */
namespace PriveLio.Domain.Parties;

public enum CustomerKind
{
    Retail = 1,
    Institution = 3,
    Wholesale = 4,
}
