using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;
using PriveLio.Desktop.Services;
using PriveLio.Printing;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One product on the label sheet, at one of its units.</summary>
public sealed partial class LabelRow : ObservableObject
{
    public LabelRow(ProductSummaryDto product, int copies = 1)
    {
        Product = product;
        Units = product.Units;
        _unit = product.Units.Single(u => u.IsBase);
        _copies = copies.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    public ProductSummaryDto Product { get; }
    public IReadOnlyList<UnitDto> Units { get; }
    public string DisplayTitle => BidiText.Safe(Product.Variant is null ? Product.Title : $"{Product.Title} ({Product.Variant})");

    /// <summary>The code the label carries for the chosen unit: for the base unit its
    /// EAN-13 barcode when it has one, otherwise a Code 128 of the SKU; for a pack, the
    /// pack's own first barcode.</summary>
    public string CodeHint => Unit.IsBase
        ? Unit.Barcodes.FirstOrDefault(b => b.Length == 13 && b.All(char.IsAsciiDigit)) is { } ean ? "EAN-13 · " + ean : "Code 128 · " + Product.Sku
        : Unit.Barcodes.Count > 0 ? "Pack barcode · " + Unit.Barcodes[0] : "No barcode for this pack";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CodeHint))]
    [NotNull] private UnitDto? _unit;
    [ObservableProperty] private string _copies;
}

/// <summary>A label stock preset: A4 sheets for any office printer, or one label per page
/// for a label printer.</summary>
public sealed record LayoutOption(string Code, string Label, string Help, LabelLayoutDto? Layout = null)
{
    public static LayoutOption From(LabelLayoutDto l) => new(
        l.Id, l.Name,
        l.IsSheet
            ? $"For any office printer, on A4 sheets of {l.PerPage} labels ({l.WidthMm:0.#} × {l.HeightMm:0.#} mm)."
            : $"One {l.WidthMm:0.#} × {l.HeightMm:0.#} mm label per page, for a label printer.",
        l);
}

/// <summary>One rung of a price history, with the two figures the cashier cares about:
/// what the printed price was before, and what the product costs now.</summary>
public sealed record LabelRefreshRow(LabelRefreshRowDto R)
{
    public string DisplayTitle => BidiText.Safe(R.Variant is null ? R.Title : $"{R.Title} ({R.Variant})");
    public string Detail => $"{R.Sku} · {R.UnitCode} · printed {R.PrintedAtUtc.ToLocalTime():dd-MM-yyyy}";
    public string PrintedText => "Rs " + Fmt.Money(R.PrintedPrice);
    public string CurrentText => R.CurrentPrice is { } c ? "Rs " + Fmt.Money(c) : "No price now";

    /// <summary>Success only when the product now costs less than the label says; a
    /// higher, unchanged or missing current price is a warning.</summary>
    public string Tone => R.CurrentPrice is { } c && c < R.PrintedPrice ? "success" : "warning";
}
