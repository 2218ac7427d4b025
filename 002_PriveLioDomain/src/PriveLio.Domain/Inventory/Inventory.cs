using PriveLio.Domain.Common;
using PriveLio.Domain.Sales;

namespace PriveLio.Domain.Inventory;

/// <summary>A stock adjustment document; posting writes signed inventory movements.</summary>
public sealed class StockAdjustment
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid LocationId { get; set; }
    public string Number { get; set; } = string.Empty;
    public AdjustmentKind Kind { get; set; }
    public string Reason { get; set; } = string.Empty;
    public DocumentStatus Status { get; set; } = DocumentStatus.Posted;
    /// <summary>The branch's business day it posted.</summary>
    public DateOnly BusinessDate { get; set; }
    public DateTime PostedAtUtc { get; set; }
    /// <summary>The document's value at cost, summed from its lines at post.</summary>
    public decimal ValueTotal { get; set; }

    /// <summary>Idempotency: the sync command id.</summary>
    public Guid CommandId { get; set; }
    public Guid StaffId { get; set; }
    /// <summary>The adjustment this one corrects; null otherwise.</summary>
    public Guid? CorrectsAdjustmentId { get; set; }
    public string? CorrectsNumber { get; set; }

    public DateTime? VoidedAtUtc { get; set; }
    public Guid? VoidedBy { get; set; }
    public string? VoidedByName { get; set; }
    public string? VoidReason { get; set; }
    public List<StockAdjustmentLine> Lines { get; set; } = [];
}

public sealed class StockAdjustmentLine
{
    public Guid Id { get; set; }
    public Guid AdjustmentId { get; set; }
    public int LineNo { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductUnitId { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string UnitCode { get; set; } = string.Empty;
    public decimal Qty { get; set; }        // in the shown unit
    public decimal Factor { get; set; } = 1;      // of UnitCode: Qty x Factor = units of base
    public decimal BaseQty { get; set; }    // applied to stock (negative for shortages)
    /// <summary>The unit cost used for valuation.</summary>
    public decimal UnitCost { get; set; }
    /// <summary>The line's value at cost (negative for a shortage).</summary>
    public decimal Value { get; set; }

    public StockState State { get; set; } = StockState.Sellable;

    public DateOnly? ExpiryDate { get; set; }
    public string? BatchNo { get; set; }
    // the line this one corrects (null = none):
    public Guid? CorrectsLineId { get; set; }
    public decimal OpeningValue { get; set; }
}

/// <summary>An inventory movement: the audit trail of stock.</summary>
public sealed class InventoryMovement
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public Guid LocationId { get; set; }
    public Guid ProductId { get; set; }
    public MovementType Type { get; set; }
    public string UnitCode { get; set; } = string.Empty;
    public decimal Factor { get; set; } = 1;
    public decimal QtyBase { get; set; }       // signed, base units
    public decimal Value { get; set; }
    public decimal UnitQty { get; set; }       // signed, in UnitCode
    public StockState State { get; set; } = StockState.Sellable;

    public string SourceType { get; set; } = string.Empty;
    public Guid SourceId { get; set; }
    public Guid? SourceLineId { get; set; }
    public DateTime OccurredAtUtc { get; set; }
    /// <summary>The branch's business day the movement settled.</summary>
    public DateOnly BusinessDate { get; set; }
    public Guid? StaffId { get; set; }
}
