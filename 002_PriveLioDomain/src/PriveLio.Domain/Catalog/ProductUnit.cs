/*
 * One packing or measure in which a product is handled, with its conversion to the product's base
 * unit, flags for buying and selling, and an order for display.
 */
namespace PriveLio.Domain.Catalog;

public sealed class ProductUnit
{
    public Guid Id { get; set; }
    public string Code { get; set; } = string.Empty;
    public decimal FactorToBase { get; set; }
    public bool IsBase { get; set; }
    public bool IsPurchasable { get; set; }
    public bool IsSellable { get; set; }
    public string Name { get; set; } = string.Empty;
    public Guid ProductId { get; set; }
    public int SortOrder { get; set; }
    public decimal? WeightGrams { get; set; }
}
