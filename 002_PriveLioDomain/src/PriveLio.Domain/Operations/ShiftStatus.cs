/*
 * Whether a shift is open or closed, numbered 1 and 2.
 */
namespace PriveLio.Domain.Operations;

public enum ShiftStatus
{
    Open = 1,
    Closed = 2,
}
