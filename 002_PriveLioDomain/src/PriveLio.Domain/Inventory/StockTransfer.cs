namespace PriveLio.Domain.Inventory;

/// <summary>A movement between two locations WITHIN ONE BRANCH; immutable once posted.</summary>
public sealed class StockTransfer
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    public string Number { get; set; } = string.Empty;
    public Guid FromLocationId { get; set; }
    public Guid ToLocationId { get; set; }
    public string? Reason { get; set; }
    public DateOnly BusinessDate { get; set; }
    public DateTime PostedAtUtc { get; set; }
    public decimal ValueTotal { get; set; }
    public Guid CommandId { get; set; }
    public Guid StaffId { get; set; }
    public List<StockTransferLine> Lines { get; set; } = [];
}

/// <summary>A line in the unit the user typed; the value moves with the stock from one location to the other.</summary>
public sealed class StockTransferLine
{
    public Guid Id { get; set; }
    public Guid TransferId { get; set; }
    public int LineNo { get; set; }
    public Guid ProductId { get; set; }
    public string Sku { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string UnitCode { get; set; } = string.Empty;
    public decimal Qty { get; set; }
    public decimal Factor { get; set; } = 1;
    public decimal BaseQty { get; set; }
    public decimal Value { get; set; }
}
