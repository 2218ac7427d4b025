/*
 * A price for one product unit that applies from a minimum quantity, within a date range.
 */
namespace PriveLio.Domain.Pricing;

public sealed class QuantityBreak
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateOnly EffectiveFrom { get; set; }
    public DateOnly? EffectiveTo { get; set; }
    public decimal MinQty { get; set; }
    public decimal Price { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductUnitId { get; set; }

    /// <summary>
    /// Inclusive at both ends; unlike PriceList, there is no active flag.
    /// </summary>
    public bool InForceOn(DateOnly day) => EffectiveFrom <= day && (EffectiveTo is null || day <= EffectiveTo);
}
