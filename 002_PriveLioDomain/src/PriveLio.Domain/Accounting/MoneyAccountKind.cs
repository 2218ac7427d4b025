/*
 * Kinds of money account, numbered 1 to 4.
 */
namespace PriveLio.Domain.Accounting;

public enum MoneyAccountKind
{
    Bank = 1,
    CardSettlement = 2,
    EasyPaisa = 3,
    JazzCash = 4,
}
