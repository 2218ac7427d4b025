namespace PriveLio.Domain.Catalog;

/// <summary>A label-print record: reprints must reproduce the ORIGINAL price,
/// so prices live here, not behind the product.</summary>
public sealed class LabelPrint
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid ProductId { get; set; }
    public Guid ProductUnitId { get; set; }
    public decimal Price { get; set; }
    public decimal? WholesalePrice { get; set; }
    public int Copies { get; set; }
    public bool RetailPrinted { get; set; } = true;
    public Guid StaffId { get; set; }
    public DateTime PrintedAtUtc { get; set; }
}

/// <summary>A lost sale: something the customer wanted that the desk could not serve.</summary>
public sealed class MissedSale
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public Guid BranchId { get; set; }
    /// <summary>The existing item, if there is one.</summary>
    public Guid? ProductId { get; set; }
    /// <summary>What was asked for or scanned, verbatim.</summary>
    public string Text { get; set; } = string.Empty;
    public decimal? Qty { get; set; }
    /// <summary>Free-text reason the cashier entered.</summary>
    public string Reason { get; set; } = string.Empty;
    public Guid? CounterId { get; set; }
    public Guid StaffId { get; set; }
    public DateOnly BusinessDate { get; set; }
    public DateTime CreatedAtUtc { get; set; }
}
