/*
 * A customer of a tenant, with contact details, its own optional credit limit and days, optional
 * group and price list links, a price tier, active and soft-delete markers, and a version.
 */
using PriveLio.Domain.Catalog;

namespace PriveLio.Domain.Parties;

public sealed class Customer
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string? Address { get; set; }
    public string? Cnic { get; set; }
    public string? Code { get; set; }
    public int ContractPricesVersion { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateTime? DeletedAt { get; set; }
    /// <summary>
    /// Null credit fields fall back to the customer group's values in CustomerCredit.Of, and to
    /// none if the group has none either.
    /// </summary>
    public int? CreditDays { get; set; }
    public decimal? CreditLimit { get; set; }
    public Guid? GroupId { get; set; }
    public bool IsActive { get; set; } = true;
    public CustomerKind Kind { get; set; }
    public string? Mobile { get; set; }
    public string Name { get; set; } = string.Empty;
    public bool NoSms { get; set; }
    public string? Notes { get; set; }
    public string? Phone { get; set; }
    public Guid? PriceListId { get; set; }
    public PriceTier PriceTier { get; set; }
    public int Version { get; set; } = 1;
}
