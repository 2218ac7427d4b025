using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;

namespace PriveLio.Desktop.ViewModels;

/// <summary>
/// One line of a return with no bill: the product, its unit, quantity and price, and the refund
/// they come to.
/// </summary>
public sealed partial class ReturnWithoutBillRow(ProductSummaryDto product, Func<ReturnWithoutBillRow, Task> unitChanged) : ObservableObject
{
    public ProductSummaryDto Product { get; } = product;
    public IReadOnlyList<UnitDto> Units { get; } = product.Units;
    public string DisplayTitle => (Product.Variant is null ? Product.Title : $"{Product.Title} ({Product.Variant})").Safe();
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PriceChanged), nameof(TodayText))]
    private decimal? _priceToday;
    public bool PriceChanged => Parse.Decimal(Price) is { } p && p != PriceToday;
    [ObservableProperty] private bool _damaged;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(RefundText))] private decimal _taxRate;
    [ObservableProperty] private string? _problem;

    /// <summary>The reason given for the price.</summary>
    [ObservableProperty] private string _priceReason = string.Empty;

    /// <summary>what today sells for, or says there is no price today</summary>
    public string TodayText => PriceToday is { } p ? $"Today Rs {p:#,##0.00}" : "No price today";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RefundText))] private string _qty = "1";

    /// <summary>the price of the returned goods</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(PriceChanged), nameof(RefundText))] private string _price = string.Empty;
    [ObservableProperty] private UnitDto _unit = product.Units.FirstOrDefault(u => u.IsBase) ?? product.Units[0];

    /// <summary>
    /// What comes back, VAT included — <c>null</c> when either field is not a sensible number.
    /// The line and its VAT are each rounded to the minor unit before they are added.
    /// </summary>
    public decimal? Refund => Parse.Decimal(Qty) is { } q and > 0m && Parse.Decimal(Price) is { } p and > 0m
        ? Math.Round(q * p, 2, MidpointRounding.AwayFromZero)
          + Math.Round(Math.Round(q * p, 2, MidpointRounding.AwayFromZero) * TaxRate / 100m, 2, MidpointRounding.AwayFromZero)
        : null;

    /// <summary>the refund as it reads in the Refund column</summary>
    public string RefundText => Refund is { } r ? r.ToString("#,##0.00", CultureInfo.InvariantCulture) : "—";

    // A new unit is handed to the owner of the row to look it up again.
    partial void OnUnitChanged(UnitDto value) => unitChanged(this);
}
