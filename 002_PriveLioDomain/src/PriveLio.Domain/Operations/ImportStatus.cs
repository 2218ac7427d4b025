/*
 * Progress of a whole import, from queued to completed or failed.
 */
namespace PriveLio.Domain.Operations;

public enum ImportStatus
{
    Queued = 1,
    Running = 2,
    Completed = 3,
    Failed = 4,
}
