/*
 * A numbered charge document linked to a purchase receipt by id and number, and optionally to a
 * supplier, with its own lines and items. It records the total, how much was paid in cash or put
 * on the supplier bill, and how much went to stock or to cost of sales, along with the branch,
 * business date, shift and staff.
 */
using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Purchasing;

public sealed class PurchaseLaterCharge
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public Guid CommandId { get; set; }
    public List<PurchaseLaterChargeItem> Items { get; set; } = [];
    public List<PurchaseLaterChargeLine> Lines { get; set; } = [];
    public string Method { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public string Number { get; set; } = string.Empty;
    public decimal OnSupplierBill { get; set; }
    public decimal PaidCash { get; set; }
    public DateTime PostedAtUtc { get; set; }
    public Guid ReceiptId { get; set; }
    public string ReceiptNumber { get; set; } = string.Empty;
    public string? Reference { get; set; }
    public Guid? ShiftId { get; set; }
    public Guid StaffId { get; set; }
    public string? StaffName { get; set; }
    /// <summary>
    /// Starts as Posted; the void fields, including VoidShiftId, are nullable.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Posted;
    public Guid? SupplierId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public decimal ToCostOfSales { get; set; }
    public decimal ToStock { get; set; }
    public decimal Total { get; set; }
    public string? VoidReason { get; set; }
    public Guid? VoidShiftId { get; set; }
    public DateTime? VoidedAtUtc { get; set; }
    public Guid? VoidedBy { get; set; }
    public string? VoidedByName { get; set; }
}
