/*
 * Records one cash movement at a tenant's branch: its kind, amount and tender, optional source and
 * destination money accounts, counter and shift links, and void details. The Sales import supplies
 * Tender and DocumentStatus.
 */
using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Accounting;

public sealed class CashMovement
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }

    public string Number { get; set; } = string.Empty;

    public CashMovementKind Kind { get; set; }
    public string? Category { get; set; }
    public decimal Amount { get; set; }

    public Tender Tender { get; set; }
    public Guid? MoneyAccountId { get; set; }
    public string? MoneyAccountName { get; set; }
    /// <summary>
    /// The To fields are nullable and pair with MoneyAccountId when money moves between two
    /// accounts.
    /// </summary>
    public Guid? ToMoneyAccountId { get; set; }
    public string? ToMoneyAccountName { get; set; }
    public Guid? CounterId { get; set; }
    public Guid? ShiftId { get; set; }

    public string? Payee { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }

    public DateOnly BusinessDate { get; set; }
    public DateTime PostedAtUtc { get; set; }

    public Guid CommandId { get; set; }
    public Guid StaffId { get; set; }

    /// <summary>
    /// Starts as Posted, so a new movement counts as posted until Status is set to Voided.
    /// </summary>
    public DocumentStatus Status { get; set; } = DocumentStatus.Posted;
    public DateTime? VoidedAtUtc { get; set; }
    public Guid? VoidedBy { get; set; }
    public string? VoidedByName { get; set; }
    public string? VoidReason { get; set; }
    public Guid? VoidShiftId { get; set; }

    public string? ApprovedByName { get; set; }

    public string AccountCode { get; set; } = string.Empty;
}
