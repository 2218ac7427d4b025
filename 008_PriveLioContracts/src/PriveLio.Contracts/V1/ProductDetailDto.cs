using System.Text.Json.Serialization;

namespace PriveLio.Contracts.V1;

public sealed record ProductDetailDto(
    Guid Id,
    string Sku,
    ProductKindDto Kind,
    string Status,
    string Title,
    string Subtitle,
    string UrduName,
    string SearchNames,
    Guid? BrandId,
    string Brand,
    string Variant,
    string Category,
    string ShelfLocation,
    string TaxCategory,
    bool AllowFractionalBase,
    string Notes,
    int Version,
    decimal OnHandBase,
    decimal StockValue,
    decimal AverageCost,
    IReadOnlyList<UnitDto> Units,
    decimal TaxRate = 0m,
    string? PctCode = null,
    bool ThirdSchedule = false,
    decimal? ReorderLevel = null,
    string? ScaleItemCode = null,
    bool TrackExpiry = false,
    TillAddedDto? AddedAtTill = null,
    [property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    TillBarcodeDto? BarcodeAddedAtTill = null,
    // Optimal re-stock quantity, in the item's base unit (a reorder point alone is
    // a trigger, not a plan). Backstop target for the forecast; null until the
    // shopkeeper sets one.
    decimal? ReorderQuantity = null);

// Marks where a till request came from on the detail → "Added at till by …" so
// the shopkeeper answers why a line appeared. `NeedsReview` → "Needs review"
// until reviewed; `ReviewedAtUtc`/`ReviewedBy` show once it is.
public sealed record TillAddedDto(
    DateTime AddedAtUtc,
    string AddedBy,
    bool NeedsReview,
    DateTime? ReviewedAtUtc = null,
    string? ReviewedBy = null);
