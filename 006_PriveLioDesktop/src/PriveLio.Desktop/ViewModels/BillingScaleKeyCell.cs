using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One weighted-barcode key in the Product Code Configuration editor. Carries the bound product
/// metadata so the grid row can show ProductId / PLU / Name / urdu_name / Price / Unit alongside the key
/// serial, and a <see cref="Problem"/> string when that key's stored product-id is no longer a usable
/// product.</summary>
public sealed partial class BillingScaleKeyCell : ObservableObject
{
    public BillingScaleKeyCell(BillingScaleKeyDto k) => Set(k);

    /// <summary>The weighted-barcode key serial.</summary>
    public int Key { get; private set; }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsEmpty))]
    public partial Guid? ProductId { get; set; }
    [ObservableProperty] public partial int? Plu { get; set; }
    [ObservableProperty] public partial string? Name { get; set; }
    [ObservableProperty] public partial string? UrduName { get; set; }
    [ObservableProperty] public partial decimal? Price { get; set; }
    [ObservableProperty] public partial string? UnitCode { get; set; }
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsFlagged))] public partial string? Problem { get; set; }
    [ObservableProperty] public partial bool IsSelected { get; set; }

    public bool IsEmpty => ProductId is null;
    public bool IsFlagged => Problem is not null;

    /// <summary>E.g. "PLU 42"; empty when no PLU is set. Suppressed while <see cref="Problem"/> is
    /// non-null.</summary>
    public string PluText => Plu is { } plu && Problem is null ? $"PLU {plu}" : string.Empty;

    /// <summary>E.g. "Rs 220/kg" (weighed unit codes KG/G) or "Rs 220"; empty when no price yet.</summary>
    public string PriceText => Price is { } p
        ? "Rs " + p.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture) + (UnitCode is "KG" or "G" ? "/kg" : string.Empty)
        : string.Empty;

    /// <summary>Refresh the bound product metadata in place.</summary>
    public void Set(BillingScaleKeyDto k)
    {
        Key = k.Key;
        ProductId = k.ProductId; Plu = k.Plu; Name = k.Name; UrduName = k.UrduName;
        Price = k.Price; UnitCode = k.UnitCode; Problem = k.Problem;
        OnPropertyChanged(nameof(PluText));
        OnPropertyChanged(nameof(PriceText));
    }

    public BillingScaleKeyDto ToDto() => new(Key, ProductId, Plu, Name, UrduName, Price, UnitCode, Problem);
}
