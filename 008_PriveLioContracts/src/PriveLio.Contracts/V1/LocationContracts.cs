/*
 * Declares immutable record types for locations and stock transfers: a location summary, a request
 * that adds a location by name, a transfer request built from product, unit and quantity lines,
 * and a transfer result line.
 */
using System;

namespace PriveLio.Contracts.V1;

public sealed record LocationDto(
    Guid Id,
    string Code,
    string Name,
    string Kind,
    bool IsDefault,
    int ItemsInStock);

public sealed record AddLocationRequest(
    string Name);

public sealed record TransferLineInput(
    Guid ProductId,
    Guid UnitId,
    decimal Qty);

/// <summary>
/// Lines is a read-only list of TransferLineInput records, and Reason is the only nullable member
/// in these contracts.
/// </summary>
public sealed record PostTransferRequest(
    Guid CommandId,
    Guid FromLocationId,
    Guid ToLocationId,
    System.Collections.Generic.IReadOnlyList<TransferLineInput> Lines,
    string? Reason);

public sealed record TransferLineDto(
    Guid ProductId,
    string Sku,
    string Description,
    string UnitCode,
    decimal Qty,
    decimal BaseQty,
    decimal Value);
