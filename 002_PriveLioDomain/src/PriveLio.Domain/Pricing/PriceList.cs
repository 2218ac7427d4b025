/*
 * A named price list with fixed item prices and discount rules, in force only while active and
 * inside its date range.
 */
namespace PriveLio.Domain.Pricing;

public sealed class PriceList
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public DateOnly EffectiveFrom { get; set; }
    public DateOnly? EffectiveTo { get; set; }
    public bool IsActive { get; set; }
    public List<PriceListItem> Items { get; set; } = [];
    public string Name { get; set; } = string.Empty;
    public string? Notes { get; set; }
    public List<PriceListRule> Rules { get; set; } = [];
    public DateTime UpdatedAtUtc { get; set; }
    public int Version { get; set; } = 1;

    /// <summary>
    /// Both ends are inclusive and a null end is open: a list effective from day 10 to day 20 is in
    /// force on days 10 and 20, not on day 21.
    /// </summary>
    public bool InForceOn(DateOnly day) => IsActive && EffectiveFrom <= day && (EffectiveTo is null || day <= EffectiveTo);
}
