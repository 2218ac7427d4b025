/*
 * Holds a posted goods receipt from a supplier as mutable data: header totals, payment details,
 * optional order link, charges and lines. It also carries void information. Charges and Lines
 * start as empty lists. The totals are stored values, and nothing here recomputes them from the
 * lines.
 */
using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Purchasing;

public sealed class PurchaseReceipt
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public List<PurchaseCharge> Charges { get; set; } = [];
    /// <summary>
    /// The charges figures are kept as separate stored amounts: total, part put on the bill, and
    /// part paid in cash. Keeping them consistent is left to whoever fills them.
    /// </summary>
    public string? ChargesMethod { get; set; }
    public decimal ChargesOnBill { get; set; }
    public decimal ChargesPaidCash { get; set; }
    public decimal ChargesTotal { get; set; }
    public Guid CommandId { get; set; }
    public decimal DiscountTotal { get; set; }
    public decimal GrossTotal { get; set; }
    public List<PurchaseReceiptLine> Lines { get; set; } = [];
    public Guid LocationId { get; set; }
    public string? Notes { get; set; }
    public string Number { get; set; } = string.Empty;
    public decimal PaidAmount { get; set; }
    public Guid? PaidMoneyAccountId { get; set; }
    public string? PaidMoneyAccountName { get; set; }
    /// <summary>
    /// The payment fields are all nullable except PaidAmount, so a receipt can be stored with
    /// nothing paid and no tender or money account set.
    /// </summary>
    public Tender? PaidWith { get; set; }
    public DateTime PostedAtUtc { get; set; }
    public Guid? PurchaseOrderId { get; set; }
    public Guid? ShiftId { get; set; }
    public Guid StaffId { get; set; }
    /// <summary>
    /// Defaults to Posted, so a receipt built without setting Status counts as posted.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Posted;
    public Guid SupplierId { get; set; }
    public DateOnly? SupplierInvoiceDate { get; set; }
    public string? SupplierInvoiceNo { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public decimal Total { get; set; }
    /// <summary>
    /// The void fields stay null until a caller fills them when voiding.
    /// </summary>
    public string? VoidReason { get; set; }
    public DateTime? VoidedAtUtc { get; set; }
    public Guid? VoidShiftId { get; set; }
    public Guid? VoidedBy { get; set; }
    public string? VoidedByName { get; set; }
}
