/*
 * Print paper formats and print job states, both numbered from 1.
 */
namespace PriveLio.Domain.Operations;

public enum PrintFormat
{
    Thermal58 = 1,
    Thermal80 = 2,
    A4 = 3,
}

public enum PrintJobStatus
{
    Queued = 1,
    Sent = 2,
    Failed = 3,
    Unknown = 4,
}
