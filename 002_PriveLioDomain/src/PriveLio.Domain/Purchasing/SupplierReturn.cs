/*
 * Holds a posted return of goods to a supplier as mutable data: header totals, lines, and void
 * information. It carries flags for a return made outside the supplier's window or past a shop
 * limit, and the reason given for overriding the window.
 */
using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Purchasing;

public sealed class SupplierReturn
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string? ApprovedByName { get; set; }
    public Guid BranchId { get; set; }
    public DateOnly BusinessDate { get; set; }
    /// <summary>
    /// ClaimTotal and CostTotal are stored figures, and nothing here sums them from Lines.
    /// </summary>
    public decimal ClaimTotal { get; set; }
    public Guid CommandId { get; set; }
    public decimal CostTotal { get; set; }
    public List<SupplierReturnLine> Lines { get; set; } = [];
    public Guid LocationId { get; set; }
    public string Number { get; set; } = string.Empty;
    /// <summary>
    /// These two flags only record the result. Deciding them, and requiring WindowOverrideReason,
    /// happens outside this class.
    /// </summary>
    public bool OutsideWindow { get; set; }
    public bool PastShopLimit { get; set; }
    public DateTime PostedAtUtc { get; set; }
    public string Reason { get; set; } = string.Empty;
    public string? Reference { get; set; }
    public Guid StaffId { get; set; }
    public Guid SupplierId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public string? VoidReason { get; set; }
    public string? VoidedByName { get; set; }
    /// <summary>
    /// Defaults to Posted. The void fields stay null until a caller sets them.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Posted;
    public DateTime? VoidedAtUtc { get; set; }
    public Guid? VoidedBy { get; set; }
    public string? WindowOverrideReason { get; set; }
}
