using System.Text.Json;

namespace PriveLio.Contracts.V1;

/// <summary>A price for one (product, unit) pair, as submitted on save.</summary>
public sealed record ContractPriceInput(
    Guid ProductId,
    Guid UnitId,
    decimal Price,
    DateOnly? EffectiveFrom,
    DateOnly? EffectiveTo);

/// <summary>
/// Create or replace the set of prices a customer pays.
/// </summary>
public sealed record SaveContractPricesRequest(
    IReadOnlyList<ContractPriceInput> Prices,
    int ExpectedVersion);

/// <summary>A price row with the product and unit resolved for display.</summary>
public sealed record ContractPriceDto(
    Guid Id,
    Guid ProductId,
    Guid UnitId,
    string Sku,
    string Title,
    string? Variant,
    string UnitCode,
    string UnitName,
    decimal Price,
    decimal? StandardPrice,
    DateOnly EffectiveFrom,
    DateOnly? EffectiveTo,
    bool InForce);
