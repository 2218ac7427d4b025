/*
 * Records one numbered attempt at processing a fiscal document, with its kind, outcome, message,
 * start time and optional finish time.
 */
namespace PriveLio.Domain.Fiscal;

public sealed class FiscalAttempt
{
    public Guid Id { get; set; }
    public int AttemptNo { get; set; }
    public Guid DocumentId { get; set; }
    public DateTime? FinishedAtUtc { get; set; }
    public string Kind { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string Outcome { get; set; } = string.Empty;
    public DateTime StartedAtUtc { get; set; }
}
