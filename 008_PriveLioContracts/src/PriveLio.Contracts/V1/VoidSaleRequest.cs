/*
 * Request to void a sale; System.Text.Json leaves out GatewayRefundReference when serializing if
 * it is null.
 */
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

public sealed record VoidSaleRequest(
    Guid CommandId,
    string Reason,
    Guid? CounterId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    string? GatewayRefundReference = null);
