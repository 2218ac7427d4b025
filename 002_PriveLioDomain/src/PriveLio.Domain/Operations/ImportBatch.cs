/*
 * One file import for a branch: the raw content with its hash, the column mapping and options as
 * JSON, and counters for processed, created, skipped and failed rows.
 */
namespace PriveLio.Domain.Operations;

public sealed class ImportBatch
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid CommandId { get; set; }
    public string Content { get; set; } = string.Empty;
    public DateTime CreatedAtUtc { get; set; }
    public string FileHash { get; set; } = string.Empty;
    public string? FileName { get; set; }
    public ImportKind Kind { get; set; }
    public string MappingJson { get; set; } = string.Empty;
    public string Number { get; set; } = string.Empty;
    public string OptionsJson { get; set; } = string.Empty;
    public int Rows { get; set; }
    public Guid StaffId { get; set; }
    public DateTime? CompletedAtUtc { get; set; }
    public int Created { get; set; }
    public int Skipped { get; set; }
    public int Failed { get; set; }
    public string? Error { get; set; }
    public int Processed { get; set; }
    /// <summary>
    /// New batches start Queued; CompletedAtUtc and Error are nullable and begin empty.
    /// </summary>
    public ImportStatus Status { get; set; } = ImportStatus.Queued;
}
