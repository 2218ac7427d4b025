namespace PriveLio.Contracts.V1;

/// <summary>
/// A product brand, used to scope price-list discount rules
/// (see V1/PriceLists.cs).
/// </summary>
public sealed record BrandDto(Guid Id, string Name);
