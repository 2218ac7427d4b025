namespace PriveLio.Contracts.V1;

/// <summary>Một bậc giá mà hàng Hóa thuộc về.</summary>
public sealed record ProductPriceListDto(
    Guid PriceListId,
    string Name,
    bool InForce,
    DateOnly EffectiveFrom,
    DateOnly? EffectiveTo,
    string Rule,
    string UnitCode,
    decimal? Price,
    decimal? DiscountPercent,
    int Customers);
