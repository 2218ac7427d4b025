/*
 * A catalog item of one tenant, holding its barcodes, prices and units as child lists that start
 * empty so new rows can be added without a null check. BaseUnit and DisplayName have no setter and
 * are worked out on every read from the other fields.
 */
namespace PriveLio.Domain.Catalog;

public sealed class Product
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public DateTime? AddedAtTillAtUtc { get; set; }
    public string? AddedAtTillBy { get; set; }
    public bool AllowFractionalBase { get; set; }
    public List<ProductBarcode> Barcodes { get; set; } = [];
    public Guid? BrandId { get; set; }
    public string? Category { get; set; }
    public DateTime CreatedAtUtc { get; set; }
    public ProductKind Kind { get; set; }
    public bool MeasuredInDecimal { get; set; }
    public bool NeedsReview { get; set; }
    public string? Notes { get; set; }
    public string? PctCode { get; set; }
    public List<ProductPrice> Prices { get; set; } = [];
    /// <summary>
    /// Nullable decimals still get the context's scaled-integer converter, at the scale chosen for
    /// each property name.
    /// </summary>
    public decimal? ReorderLevelQty { get; set; }
    public decimal? RestockQty { get; set; }
    public DateTime? ReviewedAtUtc { get; set; }
    public string? ReviewedBy { get; set; }
    public string? ScaleItemCode { get; set; }
    public string? SearchNames { get; set; }
    public string? ShelfLocation { get; set; }
    public string Sku { get; set; } = string.Empty;
    public ProductStatus Status { get; set; } = ProductStatus.Active;
    public string? Subtitle { get; set; }
    public string TaxCategory { get; set; } = string.Empty;
    public decimal TaxRate { get; set; }
    public bool ThirdSchedule { get; set; }
    public string? TillBarcode { get; set; }
    public string? TillBarcodeBy { get; set; }
    public string? TillBarcodeUnit { get; set; }
    public string Title { get; set; } = string.Empty;
    public bool TrackExpiry { get; set; }
    public List<ProductUnit> Units { get; set; } = [];
    public DateTime UpdatedAtUtc { get; set; }
    public string? UrduName { get; set; }
    public string? Variant { get; set; }
    public int Version { get; set; } = 1;
    public DateTime? TillBarcodeAtUtc { get; set; }

    /// <summary>
    /// Single throws unless exactly one unit has IsBase set, which includes a Units list that is
    /// empty or was never loaded.
    /// </summary>
    public ProductUnit BaseUnit => Units.Single(u => u.IsBase);
    /// <summary>
    /// Title Milk with Variant 1L gives Milk (1L); a null, empty or blank Variant gives the Title
    /// alone.
    /// </summary>
    public string DisplayName => string.IsNullOrWhiteSpace(Variant) ? Title : $"{Title} ({Variant})";
}
