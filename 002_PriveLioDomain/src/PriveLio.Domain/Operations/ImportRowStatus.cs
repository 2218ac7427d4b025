/*
 * Outcome of one import row: created, skipped or failed.
 */
namespace PriveLio.Domain.Operations;

public enum ImportRowStatus
{
    Created = 1,
    Skipped = 2,
    Failed = 3,
}
