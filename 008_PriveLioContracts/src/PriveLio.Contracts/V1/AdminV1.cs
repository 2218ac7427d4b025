/*
 * Immutable records for money-account and role discount-limit payloads, serialized with
 * System.Text.Json; they hold data only.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// When writing JSON a null Opening is dropped entirely; a missing Opening reads back as null.
/// </summary>
public sealed record AddMoneyAccountRequest(MoneyAccountKindDto Kind, string Name, string Number, bool IsActive = true,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] MoneyOpeningInput? Opening = null);

public sealed record UpdateMoneyAccountRequest(string Name, string Number, bool IsActive, int ExpectedVersion);

public sealed record MoneyAccountListDto(IReadOnlyList<MoneyAccountDto> Accounts);

public sealed record RoleDiscountLimitDto(string Role, decimal? Limit, decimal? OwnLimit, int Version);

public sealed record SaveRoleDiscountLimitRequest(decimal? MaxDiscountPercent, int ExpectedVersion);
