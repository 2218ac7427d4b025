/*
 * Bundles brand, category and location lists into one immutable record.
 */
namespace PriveLio.Contracts.V1;

public sealed record ProductFilterChoicesDto(
    IReadOnlyList<BrandDto> Brands,
    IReadOnlyList<string> Categories,
    IReadOnlyList<LocationDto> Places);
