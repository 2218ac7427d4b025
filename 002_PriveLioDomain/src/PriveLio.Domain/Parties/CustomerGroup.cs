/*
 * A named group of customers whose credit limit and days apply to members that set none of their
 * own.
 */
namespace PriveLio.Domain.Parties;

public sealed class CustomerGroup
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public int? CreditDays { get; set; }
    public decimal? CreditLimit { get; set; }
    public bool IsActive { get; set; }
    public string Name { get; set; } = string.Empty;
    public DateTime UpdatedAtUtc { get; set; }
    public int Version { get; set; } = 1;
}
