/*
 * Immutable records for one page of audit entries with paging figures and staff options, plus
 * per-action counts.
 */
namespace PriveLio.Contracts.V1;

public sealed record AuditLogDto(
    IReadOnlyList<AuditEntryDto> Items,
    int Page,
    int PageSize,
    int Total,
    IReadOnlyList<StaffOptionDto> Staff);

public sealed record AuditActionDto(string Action, string Label, string EntityType, int Count);
