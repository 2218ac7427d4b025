using System;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Lean roster entry the POS Approval sheet renders when picking who is approving
/// the void / refund / discount / reopen action. Stripped of every field the UI
/// does not need (phone, email, internal Id is carried but only the picked one's
/// Id goes back to the server, not the whole roster) so the wire shape is stable
/// against admin-side schema growth.
/// </summary>
/// <param name="Id">
/// Staff GUID. Echoed back as <c>reason.approvedBy</c> on the action itself.
/// </param>
/// <param name="Name">Full display name from the admin roster.</param>
/// <param name="Initials">
/// Two-letter avatar chip; null when admin has not assigned one (the UI falls
/// back to deriving initials from the name).
/// </param>
/// <param name="Role">
/// One of <c>cashier</c>, <c>supervisor</c>, <c>manager</c>, <c>admin</c>.
/// Surfaced in the picker so the cashier can spot "Supervisor" the way they
/// would in a brick-and-mortar register's approval rolodex.
/// </param>
/// <param name="Locked">
/// True when the staff member is currently in PIN-attempt lockout. Locked staff
/// are still rendered (so the cashier understands the surface) but disabled so
/// the cashier cannot pick someone the server would 401 anyway.
/// </param>
public sealed record ApproverDto(
    Guid Id,
    string Name,
    string? Initials,
    string? Role,
    bool Locked);
