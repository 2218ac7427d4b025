/*
 * Immutable order records for JSON exchange: an order with its value totals, lines, delivery
 * strings and a version number, and each line with pricing, discount, tax rate and quantities by
 * state.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>A customer order with its lines and an optional reservation date.</summary>
public sealed record OrderDto(
    Guid Id, string Number, Guid CustomerId, string CustomerName,
    string Status, DateOnly? ReserveUntil, bool ReservationLapsed,
    string? Notes, DateTime CreatedAtUtc,
    decimal OrderedValue, decimal DeliveredValue, decimal PendingValue,
    decimal CustomerAdvance,
    IReadOnlyList<OrderLineDto> Lines, IReadOnlyList<string> Deliveries, int Version);

/// <summary>
/// TaxRate and UrduName are optional trailing parameters that default to 0 and null, so callers may
/// leave them out. When serializing, System.Text.Json omits UrduName if it is null, so the JSON for
/// a line may lack that field.
/// </summary>
public sealed record OrderLineDto(
    Guid Id, int LineNo, Guid ProductId, Guid UnitId, string Sku, string Description,
    string UnitCode, decimal Factor, decimal UnitPrice, decimal? DiscountPercent,
    decimal Ordered, decimal Delivered, decimal Reserved, decimal Cancelled,
    decimal Awaiting, decimal Open, decimal OpenValue, string? Note, decimal TaxRate = 0m,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? UrduName = null);
