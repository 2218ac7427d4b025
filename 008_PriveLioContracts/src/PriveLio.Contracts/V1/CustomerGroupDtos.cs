using System.ComponentModel.DataAnnotations;

namespace PriveLio.Contracts.V1;

/// <summary>A customer group -- a tag that never creates credit on its own but supplies the defaults a new
/// credit account in the group is created with.</summary>
/// <param name="Id">The group.</param>
/// <param name="Name">The group's name.</param>
/// <param name="CreditLimit">The limit a new account in the group is created with; null when none.</param>
/// <param name="CreditDays">The days a new account is created with; null when none.</param>
/// <param name="IsActive">Whether the group is offered on new accounts.</param>
/// <param name="Version">The version; an edit sends it back.</param>
/// <param name="Customers">How many customers carry this tag.</param>
public sealed record CustomerGroupDto(Guid Id, string Name, decimal? CreditLimit, int? CreditDays, bool IsActive, int Version,
    int Customers = 0)
{
    /// <summary>The longest a group name can be.</summary>
    public const int NameMax = 60;

    /// <summary>The most credit days a group can default to.</summary>
    public const int CreditDaysMax = 365;
}

/// <summary>Create or edit a group. Null defaults are "no default" (a new account opens blank).</summary>
/// <param name="Name">Required.</param>
/// <param name="CreditLimit">The account-creation limit; null when none.</param>
/// <param name="CreditDays">The account-creation days; null when none.</param>
/// <param name="IsActive">Whether the tag is offered on new accounts.</param>
/// <param name="ExpectedVersion">The version it was read at; required on an edit, omitted on a create.</param>
public sealed record SaveCustomerGroupRequest(string Name, decimal? CreditLimit, int? CreditDays, bool IsActive,
    int? ExpectedVersion = null);

/// <summary>The customer groups.</summary>
public sealed record CustomerGroupListDto(IReadOnlyList<CustomerGroupDto> Groups);
