/*
 * Immutable positional record for one transfer line; among its quantities, only ReceivedBaseQty is
 * nullable.
 */
namespace PriveLio.Contracts.V1;

public sealed record BranchTransferLineDto(
    Guid LineId,
    Guid ProductId,
    string Sku,
    string Description,
    string UnitCode,
    decimal Qty,
    decimal BaseQty,
    decimal Value,
    decimal? ReceivedBaseQty);
