/*
 * A tenant's expense category, linking a code and name to an account code.
 */
namespace PriveLio.Domain.Accounting;

public sealed class ExpenseCategory
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string AccountCode { get; set; } = string.Empty;

    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// New categories start active, and Version starts at 1.
    /// </summary>
    public bool IsActive { get; set; } = true;

    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
    public int Version { get; set; } = 1;
}
