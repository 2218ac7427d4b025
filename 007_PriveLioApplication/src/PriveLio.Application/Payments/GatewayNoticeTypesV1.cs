namespace PriveLio.Application.Payments;

/// <summary>The event types carried by a gateway notice.</summary>
internal static class GatewayNoticeTypesV1
{
    public const string Paid = "payment.paid";
    public const string Failed = "payment.failed";
    public const string Refunded = "payment.refunded";
}
