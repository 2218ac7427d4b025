namespace PriveLio.Domain.Sales;

/// <summary>
/// One posted gateway settlement report: the declared
/// gross/fee/tax/net for a money account plus the per-transaction lines, each matched
/// to a payment intent or recorded as unmatched.
/// </summary>
public sealed class GatewaySettlement
{
    public const string Posted = "posted";
    public const string Reversed = "reversed";
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    /// <summary>The report's settlement date.</summary>
    public DateOnly SettlementDate { get; set; }
    public Guid? MoneyAccountId { get; set; }
    public string MoneyAccountName { get; set; }
    public decimal Gross { get; set; }
    public decimal Fee { get; set; }
    public decimal FeeTax { get; set; }
    public decimal Net { get; set; }
    public decimal Clearing { get; set; }
    public decimal Difference { get; set; }
    public string? DifferenceReason { get; set; }
    public string Number { get; set; } = string.Empty;
    public string Provider { get; set; } = string.Empty;
    public string Reference { get; set; } = string.Empty;
    public string? FileName { get; set; }
    public string MoneyAccountCode { get; set; } = string.Empty;
    public string FeeCategory { get; set; } = string.Empty;
    public string FeeAccountCode { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public DateOnly BusinessDate { get; set; }
    public DateTime PostedAtUtc { get; set; }
    public Guid CommandId { get; set; }
    public Guid StaffId { get; set; }
    public string Source { get; set; } = "manual";
    public string StaffName { get; set; } = string.Empty;
    public string Status { get; set; } = "posted";
    public DateTime? ReversedAtUtc { get; set; }
    public string? ReversedByName { get; set; }
    public string? ReversalReason { get; set; }
    public List<GatewaySettlementLine> Lines { get; set; } = [];
}

/// <summary>
/// One transaction line of a gateway settlement report: the
/// "payment"/"refund" kind, the statement's own amounts, and how the
/// line was matched to a payment intent.
/// </summary>
public sealed class GatewaySettlementLine
{
    public const string Payment = "payment";
    public const string Refund = "refund";
    public const string Auto = "auto";
    public const string Manual = "manual";
    public const string None = "none";
    public Guid Id { get; set; }
    public Guid SettlementId { get; set; }
    /// <summary>The line's own index in the report.</summary>
    public int LineNo { get; set; }
    public string Kind { get; set; } = "payment";
    public string Reference { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public decimal Fee { get; set; }
    public decimal FeeTax { get; set; }
    public DateOnly? TransactionDate { get; set; }
    public Guid? PaymentIntentId { get; set; }
    public string? SaleNumber { get; set; }
    public decimal Expected { get; set; }
    public string? ClearingAccountCode { get; set; }
    /// <summary>"auto", "manual", or "none".</summary>
    public string Match { get; set; } = "none";
    public string? MatchReason { get; set; }
}
