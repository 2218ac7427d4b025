namespace PriveLio.Application.Imports;

/// <summary>A product with its opening quantity and current on-hand quantity.</summary>
public sealed record StockItem(Guid Id, Guid BaseUnitId, string Sku, string Name, bool Stocked, bool Loose, string UnitCode, decimal OpeningQty, decimal OnHand)
{
    public string Label => $"{Sku} ({Name})";
}
