/*
 * Holds a supplier order header with its numbered lines as mutable data. Lines starts as an empty
 * list rather than null.
 */
namespace PriveLio.Domain.Purchasing;

public sealed class PurchaseOrder
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string? CloseReason { get; set; }
    public Guid CommandId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateOnly? ExpectedDate { get; set; }
    public List<PurchaseOrderLine> Lines { get; set; } = [];
    public string? Notes { get; set; }
    public string Number { get; set; } = string.Empty;
    public DateOnly OrderDate { get; set; }
    public Guid StaffId { get; set; }
    /// <summary>
    /// A new order starts Open at Version 1. Nothing in this class changes either value, so callers
    /// move the status and bump the version.
    /// </summary>
    public PurchaseOrderStatus Status { get; set; } = PurchaseOrderStatus.Open;
    public Guid SupplierId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public int Version { get; set; } = 1;
}
