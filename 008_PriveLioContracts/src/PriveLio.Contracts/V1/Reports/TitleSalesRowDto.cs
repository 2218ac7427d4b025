namespace PriveLio.Contracts.V1;

using System.Text.Json.Serialization;

/// <summary>
/// One product title's aggregated sales over a period, keyed by product.
/// <see cref="UrduName"/> is omitted from JSON when null.
/// </summary>
public sealed record TitleSalesRowDto(
    Guid ProductId,
    string Sku,
    string Title,
    string Variant,
    string Brand,
    decimal QtySold,
    decimal NetSales,
    decimal CostOfSales,
    decimal GrossProfit,
    int Bills,
    string BaseUnitCode = "",
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? UrduName = null);
