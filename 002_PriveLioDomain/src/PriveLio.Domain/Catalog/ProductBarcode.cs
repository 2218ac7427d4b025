/*
 * Links a barcode string of a given kind to a product and, optionally, to one specific unit of it.
 */
namespace PriveLio.Domain.Catalog;

public sealed class ProductBarcode
{
    public Guid Id { get; set; }
    public Guid TenantId { get; set; }
    public string Code { get; set; } = string.Empty;
    public BarcodeKind Kind { get; set; }
    public Guid ProductId { get; set; }
    public Guid? ProductUnitId { get; set; }
}
