/*
 * One numbered charge line of a purchase receipt, with its kind, description and amount, whether
 * it is on the supplier's bill, and an optional money account, shift and tender.
 */
using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Purchasing;

public sealed class PurchaseCharge
{
    public Guid Id { get; set; }
    public decimal Amount { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public int LineNo { get; set; }
    public Guid? MoneyAccountId { get; set; }
    public string MoneyAccountName { get; set; } = string.Empty;
    public bool OnSupplierBill { get; set; }
    public Guid ReceiptId { get; set; }
    public Guid? ShiftId { get; set; }
    public Tender? Tender { get; set; }
}
