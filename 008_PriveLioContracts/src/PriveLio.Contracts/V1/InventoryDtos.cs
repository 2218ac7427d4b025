using System;
using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

/// <summary>One row of the stock-by-product / by-location read model.</summary>
public sealed record StockBalanceDto(
    Guid ProductId,
    string Sku,
    string Title,
    string Variant,
    string BaseUnitCode,
    StockStateDto State,
    decimal QtyBase,
    decimal Value,
    decimal AverageCost,
    string? Places = null,
    decimal? ReorderLevel = null,
    Guid? LocationId = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? UrduName = null);

/// <summary>A single row of the inventory ledger.</summary>
public sealed record MovementDto(
    Guid Id,
    DateTime OccurredAtUtc,
    DateOnly BusinessDate,
    string Type,
    StockStateDto State,
    decimal QtyBase,
    decimal Value,
    string UnitCode,
    decimal UnitQty,
    string SourceType,
    string SourceNumber,
    decimal BalanceAfter);


/// <summary>One line of a trial balance.</summary>
public sealed record TrialBalanceRowDto(
    string Code,
    string Name,
    string Type,
    decimal Debit,
    decimal Credit,
    decimal Balance,
    string? ParentCode = null);
