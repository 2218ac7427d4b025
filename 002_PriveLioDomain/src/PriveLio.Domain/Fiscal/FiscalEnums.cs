/*
 * Enums for fiscal settings. FiscalMode alone starts at 0, so its default value is Disabled.
 */
namespace PriveLio.Domain.Fiscal;

public enum FiscalMode
{
    Disabled = 0,
    Mock = 1,
    Pral = 2,
}

public enum MockBehaviour
{
    Accept = 1,
    Reject = 2,
    Timeout = 3,
    Down = 4,
}

public enum PralEnvironment
{
    Sandbox = 1,
    Production = 2,
}

public enum PralConnection
{
    Online = 1,
    FiscalComponent = 2,
}
