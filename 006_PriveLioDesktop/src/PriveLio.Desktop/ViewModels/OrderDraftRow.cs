using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One line of the draft being built: the product, its purchase unit (defaulting to
/// the first purchasable unit other than the base one), the quantity in that unit, and the price in it.</summary>
public sealed partial class OrderDraftRow : ObservableObject
{
    public OrderDraftRow(ProductSummaryDto product)
    {
        Product = product;
        Units = product.Units.Where(u => u.IsPurchasable).ToList();
        _unit = Units.FirstOrDefault(u => !u.IsBase) ?? Units[0];
    }

    public ProductSummaryDto Product { get; }
    public IReadOnlyList<UnitDto> Units { get; }
    public string DisplayTitle => Controls.BidiText.Safe(Product.Variant is null ? Product.Title : $"{Product.Title} ({Product.Variant})");

    [ObservableProperty] private UnitDto _unit;
    [ObservableProperty] private string _qty = "1";
    [ObservableProperty] private string _unitCost = string.Empty;
}
