/*
 * Records a posted credit note against a supplier return, with the credited amount and a separate
 * written-off amount. It is a plain data holder.
 */
namespace PriveLio.Domain.Purchasing;

public sealed class SupplierCreditNote
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public decimal Amount { get; set; }
    public Guid BranchId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public Guid CommandId { get; set; }
    public string? Notes { get; set; }
    public string Number { get; set; } = string.Empty;
    public DateTime PostedAtUtc { get; set; }
    /// <summary>
    /// ReturnId is not nullable, so every credit note points to a return.
    /// </summary>
    public Guid ReturnId { get; set; }
    public Guid StaffId { get; set; }
    public Guid SupplierId { get; set; }
    public string SupplierName { get; set; } = string.Empty;
    public string? SupplierReference { get; set; }
    public decimal WrittenOff { get; set; }
}
