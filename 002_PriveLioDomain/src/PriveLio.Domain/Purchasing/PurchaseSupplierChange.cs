/*
 * Records one move of a receipt's amount from one supplier to another, with who did it, when and
 * why. It is a plain data holder.
 */
namespace PriveLio.Domain.Purchasing;

public sealed class PurchaseSupplierChange
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public decimal Amount { get; set; }
    public DateOnly BusinessDate { get; set; }
    public DateTime ChangedAtUtc { get; set; }
    public Guid CommandId { get; set; }
    /// <summary>
    /// Only the source side is nullable: a change always names a target supplier but may have no
    /// source supplier id. The source name still defaults to an empty string.
    /// </summary>
    public Guid? FromSupplierId { get; set; }
    public string FromSupplierName { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public Guid ReceiptId { get; set; }
    public Guid StaffId { get; set; }
    public string StaffName { get; set; } = string.Empty;
    public Guid ToSupplierId { get; set; }
    public string ToSupplierName { get; set; } = string.Empty;
}
