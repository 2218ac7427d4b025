/*
 * A request to print one numbered copy of a document in a given format on a named printer and
 * device, with a status, an optional error and an update time.
 */
namespace PriveLio.Domain.Operations;

public sealed class PrintJob
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public int CopyNumber { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public string DeviceName { get; set; } = string.Empty;
    public Guid DocumentId { get; set; }
    public string DocumentType { get; set; } = string.Empty;
    public string? Error { get; set; }
    public PrintFormat Format { get; set; }
    public string PrinterName { get; set; } = string.Empty;
    public Guid StaffId { get; set; }
    /// <summary>
    /// Jobs start Queued.
    /// </summary>
    public PrintJobStatus Status { get; set; } = PrintJobStatus.Queued;
    public DateTime UpdatedAtUtc { get; set; }
}
