/*
 * An SMS reminder to a customer about an amount due and the overdue days, holding the full and
 * masked mobile numbers, attempt bookkeeping, the provider's id and reply, an optional failure,
 * and who requested it and when.
 */
namespace PriveLio.Domain.Parties;

public sealed class SmsReminder
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public decimal AmountDue { get; set; }
    public int Attempts { get; set; }
    public Guid CommandId { get; set; }
    public Guid CustomerId { get; set; }
    public string CustomerName { get; set; } = string.Empty;
    public string? Failure { get; set; }
    public DateTime? LastAttemptAtUtc { get; set; }
    public string Mobile { get; set; } = string.Empty;
    public string MobileMasked { get; set; } = string.Empty;
    public DateTime NextAttemptAtUtc { get; set; }
    public int OverdueDays { get; set; }
    public string? ProviderId { get; set; }
    public string? ProviderReply { get; set; }
    public DateTime RequestedAtUtc { get; set; }
    public Guid RequestedBy { get; set; }
    public string RequestedByName { get; set; } = string.Empty;
    public DateOnly RequestedOn { get; set; }
    public DateTime? SentAtUtc { get; set; }
    /// <summary>
    /// Status is a plain string, not an enum as most other records here use.
    /// </summary>
    public string Status { get; set; } = string.Empty;
}
