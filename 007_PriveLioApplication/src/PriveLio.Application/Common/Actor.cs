/*
 * Holds the acting staff member's identity, tenant, branch and device, and checks its permission
 * set: Require and RequireAny throw PermissionDeniedException, while Can only reports.
 */
using PriveLio.Domain.Common;
using PriveLio.Domain.Identity;

namespace PriveLio.Application;

public sealed record Actor(
    Guid StaffId,
    string StaffName,
    StaffRole Role,
    IReadOnlySet<string> Permissions,
    Guid TenantId,
    Guid BranchId,
    string DeviceName,
    Guid CorrelationId)
{
    public void Require(string permission)
    {
        if (!Permissions.Contains(permission))
            throw new PermissionDeniedException(permission);
    }

    public bool Can(string permission)
        => Permissions.Contains(permission);

    public void RequireAny(params string[] permissions)
    {
        // If none match, Require throws naming the first permission; an empty array throws
        // IndexOutOfRangeException instead.
        if (!permissions.Any(Permissions.Contains))
            Require(permissions[0]);
    }
}
