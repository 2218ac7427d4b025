using System;
using System.Collections.Generic;

namespace PriveLio.Contracts.V1;

/// <summary>
/// One place's quantity and value for a stocked item, split into sellable and damaged stock.
/// </summary>
public sealed record ProductPlaceStockDto(
    Guid LocationId,
    string Location,
    bool IsShopFloor,
    decimal Sellable,
    decimal Damaged,
    decimal Value);

/// <summary>
/// Where one item stands: its totals, cost and reorder state, its latest sale and receipt,
/// and its quantity and value at each place.
/// <para>
/// <see cref="Lots"/> is optional and defaults to null; <see cref="TracksExpiry"/> defaults to false.
/// </para>
/// </summary>
public sealed record ProductStockDto(
    Guid ProductId,
    string Sku,
    string Title,
    string Variant,
    string BaseUnitCode,
    decimal OnHand,
    decimal Sellable,
    decimal Damaged,
    decimal Value,
    decimal AverageCost,
    decimal? ReorderLevel,
    bool BelowReorderLevel,
    DateOnly? LastSoldOn,
    DateOnly? LastReceivedOn,
    string? LastSupplier,
    decimal? LastCost,
    IReadOnlyList<ProductPlaceStockDto> Places,
    IReadOnlyList<StockLotDto>? Lots = null,
    bool TracksExpiry = false);
