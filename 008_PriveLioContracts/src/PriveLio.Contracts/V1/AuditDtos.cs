namespace PriveLio.Contracts.V1;

/// <summary>One changed field on an audited entity (old → new).</summary>
public sealed record AuditChangeDto(string Field, string? Old, string? New);

/// <summary>
/// An audit-trail row for the shop record view. <paramref name="OldValues"/>/<paramref name="NewValues"/>
/// carry a compact one-line summary; EF transactions additionally carry a per-field
/// <paramref name="Changes"/> list for the detail drill-down.
/// </summary>
public sealed record AuditEntryDto(
    Guid Id,
    DateTime AtUtc,
    string Action,
    string? Label,
    string EntityType,
    Guid EntityId,
    Guid? StaffId,
    string? StaffName,
    string Reason,
    string? OldValues,
    string? NewValues,
    IReadOnlyList<AuditChangeDto> Changes);
