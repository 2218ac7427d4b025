/*
 * Fiscal submission states. NotApplicable is 0, so a default value means not applicable.
 */
namespace PriveLio.Domain.Fiscal;

public enum FiscalStatus
{
    NotApplicable = 0,
    Draft = 1,
    QueuedIfPermitted = 2,
    Validating = 3,
    Submitting = 4,
    Accepted = 5,
    Rejected = 6,
    UnknownOutcome = 7,
    CorrectionRequired = 8,
    Cancelled = 9,
    Pending = 10,
    Retrying = 11,
    Failed = 12,
}
