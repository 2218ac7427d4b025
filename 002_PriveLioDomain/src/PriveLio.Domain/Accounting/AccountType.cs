/*
 * Lists five account categories, each with a fixed numeric value.
 */
namespace PriveLio.Domain.Accounting;

public enum AccountType
{
    /// <summary>
    /// Starting at 1 means the default value 0 matches no member.
    /// </summary>
    Asset = 1,
    Liability = 2,
    Equity = 3,
    Income = 4,
    Expense = 5,
}
