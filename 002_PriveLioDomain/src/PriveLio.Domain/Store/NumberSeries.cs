/*
 * Holds one document-number sequence keyed by tenant, branch and document type, with its prefix,
 * period, optional counter and format. NextValue starts at 1, and there is no logic here.
 */
namespace PriveLio.Domain.Store;

/// <summary>One row per sequence the POS issues documents from.</summary>
public sealed class NumberSeries
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string DocumentType { get; set; } = string.Empty;
    public string Prefix { get; set; } = string.Empty;
    public long NextValue { get; set; } = 1;
    public string Period { get; set; } = string.Empty;
    public Guid? CounterId { get; set; }
    public string? Format { get; set; }
}
