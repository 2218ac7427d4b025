/*
 * Immutable request records for delivering, reserving and cancelling sales orders, using
 * System.Text.Json attributes to shape their serialized form.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>
/// Each nullable warning flag and approval id is left out of serialized JSON while null, so a
/// request that sets none of them writes only the required fields.
/// </summary>
public sealed record DeliverOrderRequest(
    Guid CommandId, Guid CounterId,
    IReadOnlyList<OrderQtyInput> Lines,
    IReadOnlyList<PaymentInput> Payments,
    decimal CashTendered,                         // counter-currency units, NOT minor units
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? AcceptCreditWarning = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? CreditApprovalId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    bool? AcceptExpiryWarning = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? ExpiryApprovalId = null);

public sealed record ReserveOrderRequest(DateOnly? ReserveUntil);

public sealed record CancelOrderRequest(
    IReadOnlyList<OrderQtyInput> Lines,
    string Reason);
