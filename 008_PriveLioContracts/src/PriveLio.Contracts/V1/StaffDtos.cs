/*
 * Staff account payloads: a summary carrying a version, plus requests to create, update and reset
 * passwords.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

public sealed record StaffSummaryDto(Guid Id, string Username, string DisplayName, string Role, bool IsActive, int Version, DateTime CreatedAtUtc, bool MustChangePassword = false, string? PcRules = null);

/// <summary>
/// When MustChange is null, the property is left out of serialized JSON rather than written as
/// null.
/// </summary>
public sealed record CreateStaffRequest(string Username, string DisplayName, string Role, string Password, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? MustChange = null);

public sealed record UpdateStaffRequest(string DisplayName, string Role, bool IsActive, int ExpectedVersion);

public sealed record ResetPasswordRequest(string NewPassword, bool? MustChange = null);
