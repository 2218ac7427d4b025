using PriveLio.Contracts.Releases;

namespace PriveLio.Application.Licensing;

/// <summary>The entitlement keys returned by the entitlement refresh.</summary>
public sealed record EntitlementKeysResponse(IReadOnlyList<EntitlementKey> Keys);

/// <summary>Plan-package limits: counts against which individual additions are metered.
/// Null = unlimited.</summary>
public sealed record GrantLimits(
    int? Branches,
    int? Counters,
    int? Users,
    int? StaffTotal = null,
    int? OwnerSeats = null)
{
    /// <summary>The users count charged to the plan limit: active owners up to the owner seats
    /// are free.</summary>
    public int Counted(int active, int activeOwners)
        => active - Math.Min(Math.Max(0, OwnerSeats ?? 0), Math.Max(0, activeOwners));
}
