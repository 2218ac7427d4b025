/*
 * Carries product identity and a quantity, without the expiry date and days-left fields of the
 * near-expiry row.
 */
namespace PriveLio.Contracts.V1;
public sealed record NearExpiryUnknownDto(
    Guid ProductId, string Sku, string Title, string Variant, string BaseUnitCode, decimal Qty);
