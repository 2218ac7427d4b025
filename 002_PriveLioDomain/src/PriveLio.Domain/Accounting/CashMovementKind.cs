/*
 * Lists six kinds of cash movement, numbered from one, so the default zero matches no kind.
 */
namespace PriveLio.Domain.Accounting;

public enum CashMovementKind
{
    Expense = 1,
    BankDeposit = 2,
    BankWithdrawal = 3,
    MoneyTransfer = 4,
    OwnerDrawing = 5,
    OwnerCapital = 6,
}
