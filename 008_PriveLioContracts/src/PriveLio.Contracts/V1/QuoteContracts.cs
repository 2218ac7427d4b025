/*
 * Shapes for pricing sale lines: requested lines go in, and priced lines with discount, tax and
 * warnings come out.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

public sealed record SaleLineInput(
    Guid ProductId, Guid UnitId, decimal Qty,
    decimal? ManualPrice = null, decimal? DiscountPercent = null, decimal? DiscountAmount = null, string? DiscountReason = null,
    LineMeasureInput? Measure = null);

/// <summary>
/// CounterId is left out of the written JSON when it is null.
/// </summary>
public sealed record QuoteRequest(Guid? CustomerId, PriceTierDto? PriceTier, IReadOnlyList<SaleLineInput> Lines, Guid? ApprovalId = null, [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] Guid? CounterId = null);

/// <summary>
/// PriceNote and TaxRate default to null and 0 when they are not given.
/// </summary>
public sealed record QuoteLineDto(
    Guid ProductId, Guid UnitId, string Sku, string Description, string? UnitCode, string UnitName, decimal Factor,
    decimal Qty, decimal BaseQty, decimal UnitPrice, string PriceSource,
    decimal Gross, decimal Discount, decimal Net, decimal Tax, decimal Total,
    decimal AvailableBase, IReadOnlyList<string> Warnings,
    string? PriceNote = null, decimal TaxRate = 0m);
