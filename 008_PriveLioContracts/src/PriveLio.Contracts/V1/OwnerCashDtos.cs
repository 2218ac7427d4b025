/*
 * Immutable records carrying data to post an owner cash entry, and to read or save one role's
 * owner-cash permission along with a version number.
 */
using System;

namespace PriveLio.Contracts.V1;

public sealed record PostOwnerCashRequest(
    Guid CommandId,
    string Kind,
    decimal Amount,
    Guid? CounterId,
    Guid? MoneyAccountId,
    string? Reference,
    string? Notes);

public sealed record RoleOwnerCashDto(
    string Role,
    bool Allowed,
    bool Settable,
    int Version);

/// <summary>
/// Carries only the new flag and a version, so the role being saved must come from elsewhere in the
/// call.
/// </summary>
public sealed record SaveRoleOwnerCashRequest(
    bool Allowed,
    int ExpectedVersion);
