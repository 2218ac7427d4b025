using System.Collections.Generic;
namespace PriveLio.Contracts.V1
{
    /// <summary>
    /// One grantable permission (Settings → Role). <c>Sensitive</c> = money-sensitive;
    /// the grid flags sensitive grants.
    /// </summary>
    /// <param name="Code">e.g. "OrderSubmit".</param>
    /// <param name="Label">Plain-English label for the matrix row.</param>
    public sealed record PermissionDto(string Code, string Label, bool Sensitive);
    /// <summary>One tinted group in the permission matrix (Catalog / Inventory / …).</summary>
    public sealed record PermissionGroupDto(string Name, IReadOnlyList<PermissionDto> Permissions);

    /// <summary>
    /// One role card. <c>ActiveStaff</c> is a tenant-scoped count; the grid is
    /// all-tenant. <c>Groups</c> is the full grantable matrix so a role (e.g.
    /// Owner) can show everything it holds. The optional <c>Discount</c> and
    /// <c>Wholesale</c> blocks are only meaningful on a dial-bearing role
    /// (Owner/Manager have Discount; Cashier has Wholesale); the other block is
    /// <c>null</c>.
    /// </summary>
    /// <param name="Discount">Discount ceiling + checkout, or null for a role without a ceiling (Owner).</param>
    /// <param name="Wholesale">Wholesale-staff toggle, or null for a role without it (Manager/Owner).</param>
    public sealed record RoleDto(
        string Key,
        string Name,
        string Description,
        int PermissionCount,
        int SensitiveCount,
        int ActiveStaff,
        IReadOnlyList<PermissionGroupDto> Groups,
        RoleDiscountLimitDto Discount = null,
        RoleWholesaleDto Wholesale = null,
        RoleOwnerCashDto OwnerCash = null);
}
