/*
 * A late-payment charge against a customer for an overdue bill: the bill's number and dates, the
 * overdue amount and days, a rate and an amount, the source document by id and type, and who
 * posted it and when.
 */
using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Parties;

public sealed class LatePaymentCharge
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public decimal Amount { get; set; }
    public DateOnly BillDate { get; set; }
    public string BillNumber { get; set; } = string.Empty;
    public Guid BranchId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public Guid CommandId { get; set; }
    public Guid CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public DateOnly DueDate { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public decimal OverdueAmount { get; set; }
    public int OverdueDays { get; set; }
    public DateTime PostedAtUtc { get; set; }
    public decimal Rate { get; set; }
    public Guid SourceId { get; set; }
    public string SourceType { get; set; } = string.Empty;
    public Guid StaffId { get; set; }
    public string StaffName { get; set; } = string.Empty;
    /// <summary>
    /// Starts as Posted; VoidReason, VoidedAtUtc, VoidedBy and VoidedByName are nullable.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Posted;
    public string? VoidReason { get; set; }
    public DateTime? VoidedAtUtc { get; set; }
    public Guid? VoidedBy { get; set; }
    public string? VoidedByName { get; set; }
}
