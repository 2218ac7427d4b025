/*
 * Defines the wire shapes for a paged payment-intent list and for the requests to mark an intent
 * refunded or assign it to a bill command, each carrying an expected version. Static helpers
 * classify a status as final and turn it into a display label.
 */
namespace PriveLio.Contracts.V1;

public sealed record PaymentIntentListDto(
    IReadOnlyList<PaymentIntentDto> Items,
    int AttentionCount,
    int Total,
    int Page,
    int PageSize
);

public sealed record MarkPaymentIntentRefundedRequest(
    string? Reference,
    string? Note,
    int ExpectedVersion
);

public sealed record AssignPaymentIntentRequest(
    Guid BillCommandId,
    int ExpectedVersion
);

public static class PaymentIntents
{
    /// <summary>
    /// Only Created and AwaitingCustomer count as still open, so Paid, Failed, Expired, Cancelled,
    /// Refunded and any unnamed enum value are final.
    /// </summary>
    public static bool IsFinal(PaymentIntentStatusDto status) =>
        status is not (PaymentIntentStatusDto.Created or PaymentIntentStatusDto.AwaitingCustomer);

    /// <summary>
    /// Any value outside the named cases falls back to its enum name or number.
    /// </summary>
    public static string Label(PaymentIntentStatusDto status) => status switch
    {
        PaymentIntentStatusDto.Created => "Starting",
        PaymentIntentStatusDto.AwaitingCustomer => "Waiting for the customer",
        PaymentIntentStatusDto.Paid => "Paid",
        PaymentIntentStatusDto.Failed => "Failed",
        PaymentIntentStatusDto.Expired => "Expired",
        PaymentIntentStatusDto.Cancelled => "Cancelled",
        PaymentIntentStatusDto.Refunded => "Refunded outside PriveLio",
        _ => status.ToString()
    };
}
