using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Accounting;

/// <summary>A customer collection or supplier payment (or refund of either).
/// One row per tender line; the journal carries the matching entry.</summary>
public sealed class PartyPayment
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid? CounterId { get; set; }
    public Guid? ShiftId { get; set; }
    public PartyType PartyType { get; set; }
    public Guid PartyId { get; set; }
    /// <summary>Signed: positive receives (collection), negative pays (refund).</summary>
    public decimal Amount { get; set; }
    public Tender Tender { get; set; }
    /// <summary>The money account the tender was posted to, if any.</summary>
    public Guid? MoneyAccountId { get; set; }
    /// <summary>The account's name AT POSTING (the account is editable later).</summary>
    public string? MoneyAccountName { get; set; }
    public string? Reference { get; set; }
    public string? Notes { get; set; }
    public DateOnly BusinessDate { get; set; }
    public DateTime PostedAtUtc { get; set; }
    public Guid CommandId { get; set; }
    public Guid StaffId { get; set; }

    public string Number { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    /// <summary>What the money was for; settlement by default.</summary>
    public PaymentPurpose Purpose { get; set; } = PaymentPurpose.Settlement;
}

/// <summary>A once-ever opening balance recorded per party — the prior-period
/// balance, not a daily setup entry.</summary>
public sealed class PartyOpeningBalance
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public PartyType PartyType { get; set; }
    public Guid PartyId { get; set; }
    /// <summary>Signed: positive customer-owed / supplier-payable, negative advance.</summary>
    public decimal Amount { get; set; }
    public DateOnly AsOfDate { get; set; }
    public string? Notes { get; set; }
    public string Number { get; set; } = string.Empty;
    public string PartyName { get; set; } = string.Empty;
    public DateTime PostedAtUtc { get; set; }
    public Guid CommandId { get; set; }
    public Guid StaffId { get; set; }
}

/// <summary>Which open documents a collection settled.</summary>
public sealed class PaymentAllocation
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid PaymentId { get; set; }
    public PartyType PartyType { get; set; }
    public Guid PartyId { get; set; }
    public Guid SourceId { get; set; }
    public string SourceType { get; set; } = string.Empty;
    public decimal Amount { get; set; }
    public int LineNo { get; set; }
    public string DocumentNumber { get; set; } = string.Empty;
}

/// <summary>An opening balance per money account, kept as its own history row.</summary>
public sealed class MoneyAccountOpening
{
    public const string Opening = "opening";
    public const string Adjustment = "adjustment";

    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid MoneyAccountId { get; set; }
    public decimal Amount { get; set; }
    public DateOnly AsOfDate { get; set; }
    public string? Notes { get; set; }
    public DateTime PostedAtUtc { get; set; }
    public Guid CommandId { get; set; }
    public Guid StaffId { get; set; }
    public string Number { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;
    public string AccountName { get; set; } = string.Empty;
    /// <summary>opening | adjustment — see the constants.</summary>
    public string Kind { get; set; } = Opening;
    /// <summary>The poster's name, snapshotted at write time.</summary>
    public string StaffName { get; set; } = string.Empty;
}
