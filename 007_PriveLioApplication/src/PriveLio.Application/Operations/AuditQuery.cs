namespace PriveLio.Application.Operations;

/// <summary>
/// Paged, filtered query over audit entries. Filters (from/to/staff/action/entity)
/// narrow the entries an auditor sees; Page and PageSize select the slice returned.
/// </summary>
public sealed record AuditQuery(
    string? Action = null,
    DateOnly? From = null,
    DateOnly? To = null,
    Guid? StaffId = null,
    string? EntityType = null,
    int Page = 1,
    int PageSize = 50);
