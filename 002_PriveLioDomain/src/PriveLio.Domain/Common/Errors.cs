/*
 * Defines the exceptions for broken business rules: a base DomainException that carries a code and
 * a details map, and subclasses for missing entities, conflicts and denied permissions. The
 * not-found and permission-denied subclasses preset their own code and details; the conflict
 * subclass takes its code from the caller.
 */
namespace PriveLio.Domain.Common;

/// <summary>A rule of the business was broken; <see cref="Code"/> says which.</summary>
public class DomainException(string code, string message, Dictionary<string, object?>? details = null)
    : Exception(message)
{
    public string Code { get; } = code;
    /// <summary>
    /// A null details argument becomes an empty map, so readers of Details never meet null.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Details { get; } = details ?? new Dictionary<string, object?>();
}

public sealed class NotFoundException(string what, object id)
    : DomainException("not_found", $"{what} {id} was not found.",
        new Dictionary<string, object?> { ["entity"] = what, ["id"] = id?.ToString() });

public sealed class ConflictException(string code, string message, Dictionary<string, object?>? details = null)
    : DomainException(code, message, details);

public sealed class PermissionDeniedException(string permission, string? message = null,
    Dictionary<string, object?>? details = null)
    : DomainException("permission.denied", message ?? $"You do not have the {permission} permission.",
        details ?? new Dictionary<string, object?> { ["permission"] = permission });
