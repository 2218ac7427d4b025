/*
 * Immutable record for one missed-sale row; ProductId is nullable, and LastAskedOn holds a date
 * without time.
 */
namespace PriveLio.Contracts.V1;
public sealed record MissedSaleRowDto(
    Guid? ProductId, string Sku, string Text, int Times, decimal Qty,
    int OutOfStock, int NotStocked, int Price,
    DateOnly LastAskedOn);
