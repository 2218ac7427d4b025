using PriveLio.Contracts.V1;

namespace PriveLio.Application.Imports;

public sealed record RowPlan(int Row, PlanStatus Status, string Summary, object Payload);

/// <summary>A product ready to upsert (validated outside the transaction), plus its opening-stock line.</summary>
public sealed record ProductPlan(ProductUpsertRequest Request, decimal OpeningQty, decimal? UnitCost);

/// <summary>A customer/supplier whose opening balance becomes a dated ledger entry.</summary>
public sealed record PartyPlan(
    string Name, string? Phone, string? Address, string Kind,
    PriceTierDto PriceTier, decimal? CreditLimit, string? Notes,
    decimal Opening, DateOnly OpeningDate);

/// <summary>A stock adjustment to post after the product rows exist.</summary>
public sealed record OpeningStockPlan(Guid ProductId, Guid UnitId, string Item, decimal Qty, decimal UnitCost);
