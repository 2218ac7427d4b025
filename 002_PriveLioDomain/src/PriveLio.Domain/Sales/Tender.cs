/*
 * Ways a sale is paid, numbered 1 to 7, so 0 names none.
 */
namespace PriveLio.Domain.Sales;

public enum Tender
{
    Cash = 1,
    Card = 2,
    BankTransfer = 3,
    EasyPaisa = 4,
    JazzCash = 5,
    OnAccount = 6,
    Advance = 7,
}
