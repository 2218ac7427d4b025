/*
 * Holds one numbered line of a later charge on a purchase as a plain mutable record. It ties an
 * amount and an account code to its charge through ChargeId and has no behaviour of its own.
 */
using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Purchasing;

public sealed class PurchaseLaterChargeItem
{
    public Guid Id { get; set; }
    public string AccountCode { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public Guid ChargeId { get; set; }
    public string Description { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public int LineNo { get; set; }
    /// <summary>
    /// MoneyAccountId, ShiftId and Tender are nullable, so an item can be stored with no money
    /// account, shift or tender attached.
    /// </summary>
    public Guid? MoneyAccountId { get; set; }
    public string MoneyAccountName { get; set; } = string.Empty;
    public bool OnSupplierBill { get; set; }
    public Guid? ShiftId { get; set; }
    public Tender? Tender { get; set; }
}
