using PriveLio.Domain.Catalog;

namespace PriveLio.Domain.Pricing;

/// <summary>What <see cref="PriceResolver"/> needs to price one line.</summary>
public sealed record PriceRequest(
    ProductUnit Unit,
    ProductUnit BaseUnit,
    DateOnly OnDate,
    PriceTier Tier,
    IEnumerable<ProductPrice> Prices,
    IEnumerable<ContractPrice> ContractPrices,
    PriceList? PriceList = null)
{
    public decimal Qty { get; init; } = 1m;
    public decimal? ManualPrice { get; init; }
    public IEnumerable<QuantityBreak> QuantityBreaks { get; init; } = [];
    public IEnumerable<Promotion> Promotions { get; init; } = [];
    public bool PromotionsAllowed { get; init; } = true;
    public Guid? BrandId { get; init; }
    public string? Category { get; init; }
}

/// <summary>The unit price a line gets, and where it came from.</summary>
public sealed record ResolvedPrice(decimal UnitPrice, PriceSource Source, PriceTier? Tier = null, string? Note = null,
    bool AllowBelowCost = false);
