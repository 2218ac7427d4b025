/*
 * Holds a posted return against a sale as mutable data: totals, refund tender and money account,
 * and its lines. Lines starts empty. The totals are stored figures that nothing here recomputes.
 */
namespace PriveLio.Domain.Sales;

public sealed class SaleReturn
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public Guid CommandId { get; set; }
    public decimal CostTotal { get; set; }
    public Guid? CounterId { get; set; }
    public Guid? CustomerId { get; set; }
    public List<SaleReturnLine> Lines { get; set; } = [];
    public Guid LocationId { get; set; }
    public decimal NetTotal { get; set; }
    public string Number { get; set; } = string.Empty;
    public DateTime PostedAtUtc { get; set; }
    public string Reason { get; set; } = string.Empty;
    /// <summary>
    /// The refund gateway, money account and reference are nullable, while RefundTender always has
    /// a value.
    /// </summary>
    public string? RefundGateway { get; set; }
    public Guid? RefundMoneyAccountId { get; set; }
    public string? RefundMoneyAccountName { get; set; }
    public string? RefundReference { get; set; }
    public Tender RefundTender { get; set; }
    public decimal Rounding { get; set; }
    /// <summary>
    /// SaleId is nullable while SaleNumber is a non-null string defaulting to empty, so a return
    /// can be stored without linking a sale record.
    /// </summary>
    public Guid? SaleId { get; set; }
    public string SaleNumber { get; set; } = string.Empty;
    public Guid? ShiftId { get; set; }
    public Guid StaffId { get; set; }
    public decimal TaxTotal { get; set; }
    public decimal Total { get; set; }
}
