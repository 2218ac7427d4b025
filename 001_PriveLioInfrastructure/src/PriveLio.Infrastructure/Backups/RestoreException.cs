namespace PriveLio.Infrastructure.Backups;

/// <summary>
/// Why a staged candidate was refused, with a stable machine-readable <see cref="Code"/> a caller can branch
/// on, and a message written for the operator.
/// </summary>
/// <param name="message">The message shown to the operator.</param>
/// <param name="code">The machine-readable reason.</param>
public sealed class RestoreException(string message, string code = "restore.refused") : Exception(message)
{
    public string Code { get; } = code;
}
