/*
 * A saved draft of a document for a branch: its content and a snapshot as JSON, a content hash,
 * listing fields such as title, line count, amount and party, who created and last updated it, and
 * a version starting at 1.
 */
namespace PriveLio.Domain.Operations;

public sealed class DocumentDraft
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public decimal? Amount { get; set; }
    public Guid BranchId { get; set; }
    public string ContentJson { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public Guid CreatedBy { get; set; }
    public string CreatedByName { get; set; } = string.Empty;
    public string Kind { get; set; } = string.Empty;
    public int LineCount { get; set; }
    public Guid? PartyId { get; set; }
    public string SnapshotJson { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
    public string UpdatedByName { get; set; } = string.Empty;
    public string ContentHash { get; set; } = string.Empty;
    public Guid UpdatedBy { get; set; }
    public int Version { get; set; } = 1;
}
