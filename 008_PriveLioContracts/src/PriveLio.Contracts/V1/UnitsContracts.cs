/*
 * Carries one unit's code, name, factor, flags, optional prices and barcodes as a positional
 * record.
 */
namespace PriveLio.Contracts.V1;

public sealed record UnitDto(
    System.Guid Id,
    string Code,
    string Name,
    decimal Factor,
    bool IsBase,
    bool IsSellable,
    bool IsPurchasable,
    decimal? RetailPrice,
    decimal? WholesalePrice,
    System.Collections.Generic.IReadOnlyList<string> Barcodes);
