using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Inventory;

/// <summary>Per product, location and state balance, updated with every movement.</summary>
public sealed class StockBalance
{
    public Guid TenantId { get; set; }
    public Guid LocationId { get; set; }
    public Guid ProductId { get; set; }
    public decimal QtyBase { get; set; }
    public decimal Value { get; set; }
    public DateTime UpdatedAtUtc { get; set; }
    public StockState State { get; set; } = StockState.Sellable;
}

/// <summary>Weighted average cost valuation.</summary>
public static class Valuation
{
    /// <summary>Value for issuing qtyOut from current stock; the last unit rides the remaining value (no rounding drift to zero).</summary>
    public static decimal IssueCost(decimal qtyOnHand, decimal valueOnHand, decimal qtyOut)
    {
        Qty.Positive(qtyOut, "quantity out");
        if (qtyOut > qtyOnHand)
            throw new DomainException("stock.insufficient",
                $"Only {Qty.Format(qtyOnHand)} on hand; {Qty.Format(qtyOut)} requested.",
                new() { ["onHand"] = qtyOnHand, ["requested"] = qtyOut });
        if (qtyOut == qtyOnHand) return valueOnHand;
        return Money.Round(valueOnHand * qtyOut / qtyOnHand);
    }

    /// <summary>Average unit cost of the stock on hand; zero when nothing is on hand.</summary>
    public static decimal AverageUnitCost(decimal qtyOnHand, decimal valueOnHand) =>
        qtyOnHand <= 0 ? 0m : valueOnHand / qtyOnHand;
}

/// <summary>A stock count: a list of products counted in one go, posted as variances.</summary>
public sealed class StockCount
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid LocationId { get; set; }
    public string Number { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public StockCountStatus Status { get; set; } = StockCountStatus.Counting;
    public int Version { get; set; } = 1;

    public DateTime CreatedAtUtc { get; set; }
    public Guid CreatedBy { get; set; }
    public DateOnly? BusinessDate { get; set; }     // set at post
    public DateTime? PostedAtUtc { get; set; }
    public Guid? PostedBy { get; set; }

    /// <summary>The count's note.</summary>
    public string? Reason { get; set; }
    public Guid? CommandId { get; set; }

    /// <summary>The gain and loss values over all lines at post.</summary>
    public decimal GainValue { get; set; }
    public decimal LossValue { get; set; }
    public List<StockCountLine> Lines { get; set; } = [];
}

public sealed class StockCountLine
{
    public Guid Id { get; set; }
    public Guid CountId { get; set; }
    public int LineNo { get; set; }
    public Guid ProductId { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string BaseUnitCode { get; set; } = string.Empty;
    public decimal? CountedQty { get; set; }
    public decimal? BookQtyAtCount { get; set; }
    public DateTime? CountedAtUtc { get; set; }
    public DateTime? EnteredAtUtc { get; set; }
    public Guid? CountedBy { get; set; }
    public decimal? VarianceQty { get; set; }    // counted qty minus the book qty
    public decimal Value { get; set; }           // variance x valuation unit cost (signed)
    public List<StockCountLot> Lots { get; set; } = [];
}

public sealed class StockCountLot
{
    public Guid Id { get; set; }
    public Guid CountLineId { get; set; }
    public DateOnly? ExpiryDate { get; set; }
    public string? BatchNo { get; set; }
    public string LotKey { get; set; } = "|";            // expiry|batch, see Lots.Key
    public decimal CountedQty { get; set; }     // in base units
    public decimal BookQtyAtCount { get; set; } // in base units
    public decimal? VarianceQty { get; set; }
}
