/*
 * Holds a settable password Iterations count, defaulting to 600,000.
 */
namespace PriveLio.Application;

public sealed class PasswordOptions
{
    public int Iterations { get; set; } = 600_000;
}
