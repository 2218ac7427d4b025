/*
 * A dated percentage discount that covers everything, one brand, one category or listed products;
 * RunsOn checks the active flag and the date window, and Covers checks whether a product falls in
 * scope.
 */
namespace PriveLio.Domain.Pricing;

public sealed class Promotion
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public bool AllowBelowCost { get; set; }
    public Guid? BrandId { get; set; }
    public string? Category { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public Guid CreatedBy { get; set; }
    public decimal DiscountPercent { get; set; }
    public DateOnly EndsOn { get; set; }
    public bool IsActive { get; set; } = true;
    public string Name { get; set; } = string.Empty;
    public List<PromotionProduct> Products { get; set; } = [];
    public PromotionScope Scope { get; set; }
    public DateOnly StartsOn { get; set; }
    public int Version { get; set; } = 1;
    public string? EndReason { get; set; }

    /// <summary>
    /// Both StartsOn and EndsOn count as running days.
    /// </summary>
    public bool RunsOn(DateOnly day) => IsActive && StartsOn <= day && day <= EndsOn;

    /// <summary>
    /// A Brand or Category promotion with no brand or category set covers nothing; category
    /// matching ignores case, so Tea covers tea.
    /// </summary>
    public bool Covers(Guid productId, Guid? brandId, string? category) => Scope switch
    {
        PromotionScope.Everything => true,
        PromotionScope.Brand => BrandId is not null && BrandId == brandId,
        PromotionScope.Category => Category is not null && string.Equals(Category, category, StringComparison.OrdinalIgnoreCase),
        PromotionScope.Products => Products.Any(p => p.ProductId == productId),
        _ => false,
    };
}
