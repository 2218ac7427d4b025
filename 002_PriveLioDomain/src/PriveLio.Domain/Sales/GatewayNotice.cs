namespace PriveLio.Domain.Sales;

/// <summary>One raw payment-status notice received from a payment gateway.</summary>
public sealed class GatewayNotice
{
    /// <summary>What became of the notice: <c>applied</c>, <c>duplicate</c>, <c>unknown_intent</c>, <c>ignored</c>, or <c>conflict</c>.</summary>
    public const string Applied = "applied";

    public const string Duplicate = "duplicate";
    public const string UnknownIntent = "unknown_intent";
    public const string Ignored = "ignored";
    public const string Conflict = "conflict";
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }

    public long Sequence { get; set; }

    public string Provider { get; set; } = string.Empty;

    /// <summary>The provider's own id for the event.</summary>
    public string ProviderEventId { get; set; } = string.Empty;

    /// <summary>The merchant's reference.</summary>
    public string MerchantReference { get; set; }

    /// <summary>The provider's id for the intent.</summary>
    public string ProviderIntentId { get; set; }

    /// <summary>The provider's reference for the transaction.</summary>
    public string TransactionReference { get; set; }

    public decimal? Amount { get; set; }

    public string RefundReference { get; set; }

    /// <summary>The normalised type (see <see cref="GatewayNoticeTypes"/>).</summary>
    public string Type { get; set; } = string.Empty;

    public string FailureCode { get; set; }

    public DateTime? OccurredAtUtc { get; set; }

    public DateTime ReceivedAtUtc { get; set; }

    public DateTime FetchedAtUtc { get; set; }

    public string Status { get; set; } = UnknownIntent;

    public string Detail { get; set; }

    /// <summary>The intent it acted on, or <c>null</c>.</summary>
    public Guid? PaymentIntentId { get; set; }

    public DateTime? ReportedAtUtc { get; set; }
}

public static class GatewayNoticeTypes
{
    public const string Paid = "payment.paid";
    public const string Failed = "payment.failed";
    public const string Refunded = "payment.refunded";
    public static IReadOnlyList<string> All { get; } = [Paid, Failed, Refunded];
}
