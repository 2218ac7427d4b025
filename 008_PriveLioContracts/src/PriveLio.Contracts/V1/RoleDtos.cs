using System;
namespace PriveLio.Contracts.V1
{
    /// <summary>
    /// Org policy: may staff at this role use wholesale (varies-priced) SKUs?
    /// <c>Allowed</c> is the effective dial (Owner/Manager always true; Cashier is
    /// the toggle). <c>Settable</c> is false for Owner — the toggle is disabled and
    /// the server refuses to change it. <c>Version</c> is the concurrency token.
    /// </summary>
    public sealed record RoleWholesaleDto(string Role, bool Allowed, bool Settable, int Version);
    public sealed record SaveRoleWholesaleRequest(bool Allowed, int ExpectedVersion);
}
