/*
 * Tracks one gateway payment request for a bill from creation to capture, refund and settlement as
 * mutable data. It holds what the provider returned, the QR payload and deeplink, refund amounts
 * and notes, and the link back to the sale and payment once known. A new intent starts Pending at
 * Version 1, so IsOpen is true until the status moves past Processing.
 */
namespace PriveLio.Domain.Sales;

public sealed class PaymentIntent
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public decimal Amount { get; set; }
    /// <summary>
    /// BillCommandId is required. SaleId and SalePaymentId stay null until a sale and payment are
    /// linked.
    /// </summary>
    public Guid BillCommandId { get; set; }
    public Guid BranchId { get; set; }
    public DateTime? CancelRequestedAtUtc { get; set; }
    public DateTime? CapturedAtUtc { get; set; }
    public Guid? CounterId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string CreatedByName { get; set; } = string.Empty;
    public Guid CreatedByStaffId { get; set; }
    public string? CustomerPhone { get; set; }
    public string Deeplink { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public DateTime ExpiresAtUtc { get; set; }
    public string? FailureCode { get; set; }
    public bool GatewayReachable { get; set; }
    public string GrossAccountCode { get; set; } = string.Empty;
    /// <summary>
    /// IdempotencyKey and RequestHash are stored beside each other. Comparing them on a repeat
    /// request is done outside this class.
    /// </summary>
    public Guid IdempotencyKey { get; set; }
    public DateTime? LastCheckedAtUtc { get; set; }
    public DateTime? LastNoticeAtUtc { get; set; }
    public string? Message { get; set; }
    public Guid? MoneyAccountId { get; set; }
    public string MoneyAccountName { get; set; } = string.Empty;
    public DateTime? PaidAtUtc { get; set; }
    public string Provider { get; set; } = string.Empty;
    public string? ProviderData { get; set; }
    public string? ProviderIntentId { get; set; }
    public string? ProviderReference { get; set; }
    /// <summary>
    /// Refunds are kept in three separate figures: RefundedAmount, ProviderRefundedAmount and
    /// SettledRefundAmount. Nothing here keeps them in step.
    /// </summary>
    public string? ProviderRefundReference { get; set; }
    public decimal ProviderRefundedAmount { get; set; }
    public string QrPayload { get; set; } = string.Empty;
    public string? RefundNote { get; set; }
    public string? RefundReference { get; set; }
    public decimal RefundedAmount { get; set; }
    public DateTime? RefundedAtUtc { get; set; }
    public string? RefundedByName { get; set; }
    public Guid? RefundedByStaffId { get; set; }
    public string RequestHash { get; set; } = string.Empty;
    public Guid? SaleId { get; set; }
    public Guid? SalePaymentId { get; set; }
    public Guid? SettlementId { get; set; }
    public PaymentIntentStatus Status { get; set; } = PaymentIntentStatus.Pending;
    public Tender Tender { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public int Version { get; set; } = 1;
    public DateTime? SettledAtUtc { get; set; }
    public decimal SettledRefundAmount { get; set; }

    /// <summary>
    /// This is a constant limit for ProviderReference. The property setter does not apply it, so
    /// callers check lengths against it.
    /// </summary>
    public const int ProviderReferenceMaxLength = 120;
    /// <summary>
    /// True only for Pending or Processing. Every other status counts as closed.
    /// </summary>
    public bool IsOpen => Status is PaymentIntentStatus.Pending or PaymentIntentStatus.Processing;
}
