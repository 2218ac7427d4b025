/*
 * A customer's agreed price for one product unit over a date range whose end may be left null.
 */
namespace PriveLio.Domain.Catalog;

public sealed class ContractPrice
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid CustomerId { get; set; }
    public DateOnly EffectiveFrom { get; set; }
    public DateOnly? EffectiveTo { get; set; }
    public decimal Price { get; set; }
    public Guid ProductUnitId { get; set; }
}
