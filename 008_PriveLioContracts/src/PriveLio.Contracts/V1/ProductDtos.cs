namespace PriveLio.Contracts.V1;

public static class ProductDtos
{
    /// <summary>Project a full read model into a compact row for lists/search/scan.</summary>
    public static ProductSummaryDto ToSummary(this ProductDetailDto p, decimal? retailPrice = null) =>
        new(p.Id, p.Sku, p.Kind, p.Title, p.Variant, p.UrduName, p.Brand, p.Category,
            p.Status, p.Units.Single(u => u.IsBase).Code, p.OnHandBase, retailPrice, p.Units,
            p.ReorderLevel, null, p.AllowFractionalBase, p.TrackExpiry, false, null);
}
