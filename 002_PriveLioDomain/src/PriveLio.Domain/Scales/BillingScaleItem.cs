/*
 * Tracks sending one item to a scale: its Plu slot, its name on the scale, attempt count, last
 * error and the hashes of what was tried and what was sent.
 */
namespace PriveLio.Domain.Scales;

public sealed class BillingScaleItem
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public int Attempts { get; set; }
    public string? Error { get; set; }
    public DateTime? LastAttemptAtUtc { get; set; }
    public string NameOnScale { get; set; } = string.Empty;
    public int Plu { get; set; }
    public Guid? ProductId { get; set; }
    public Guid ScaleId { get; set; }
    public DateTime? SentAtUtc { get; set; }
    /// <summary>
    /// SentHash and TriedHash are kept apart, so a failed attempt can be recorded without changing
    /// what was last sent.
    /// </summary>
    public string? SentHash { get; set; }
    public string Status { get; set; } = string.Empty;
    public string? TriedHash { get; set; }
}
