using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using PriveLio.Contracts.V1;
using PriveLio.Desktop.Controls;

namespace PriveLio.Desktop.ViewModels;

/// <summary>One line on the adjust sheet (R025): product, variance qty, and — when the line writes off or
/// frees stock — the specific lot it comes from.</summary>
public sealed partial class AdjustmentLineRow : ObservableObject
{
    public AdjustmentLineRow(ProductSummaryDto product)
    {
        Product = product;
        Units = product.Units;
        _unit = product.Units.Single(u => u.IsBase);
    }

    public ProductSummaryDto Product { get; }
    public IReadOnlyList<UnitDto> Units { get; }

    [ObservableProperty]
    private UnitDto _unit;

    [ObservableProperty]
    private string _qty = "1";

    [ObservableProperty]
    private string _unitCost = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasLotChoices))]
    private bool _fromDamaged;

    /// <summary>The lots the line may leave from — the page only offers a choice when there is more
    /// than one.</summary>
    public ObservableCollection<LotChoice> LotChoices { get; } = [];

    [ObservableProperty]
    private LotChoice? _lot;

    // A new/found RECEIPT batch has no lot yet: the cashier may key its own batch number and expiry.
    [ObservableProperty]
    private string _expiryDate = string.Empty;

    [ObservableProperty]
    private string _batchNo = string.Empty;

    public void UseStock(ProductStockDto stock, bool damaged)
    {
        _stock = stock;
        RefreshLots(damaged);
    }

    partial void OnFromDamagedChanged(bool value) => RefreshLots(value);

    public void RefreshLots(bool damaged)
    {
        string channel = damaged ? "damaged" : "sellable";
        LotChoice? kept = Lot;
        LotChoices.Clear();
        foreach (LotChoice choice in _stock is null ? [LotChoice.Earliest] : LotChoice.For(_stock, channel))
        {
            LotChoices.Add(choice);
        }
        // Keep the previously chosen lot when it is still offered; otherwise fall back to the first one.
        Lot = LotChoices.FirstOrDefault(c => kept != null
                && c.ExpiryDate == kept.ExpiryDate && c.BatchNo == kept.BatchNo && c.IsEarliest == kept.IsEarliest)
            ?? LotChoices[0];
        OnPropertyChanged(nameof(HasLotChoices));
    }

    /// <summary>The lot a line leaves FROM, for the quantity in base units; null when no lot is chosen.</summary>
    public IReadOnlyList<LotInput>? FromLots(decimal qty) =>
        Lot?.Input(qty * Unit.Factor);

    /// <summary>True when more than one lot can be chosen — see <see cref="LotChoices"/>.</summary>
    public bool HasLotChoices => LotChoices.Count > 1;

    /// <summary>Whether the product tracks expiry dates.</summary>
    public bool TracksExpiry => Product.TrackExpiry;

    public DateOnly? Expiry => Parse.Date(ExpiryDate);

    public string? Batch => string.IsNullOrWhiteSpace(BatchNo) ? null : BatchNo.Trim().ToUpperInvariant();

    public string DisplayTitle => BidiText.Safe(Product.Variant is null ? Product.Title
        : $"{Product.Title} ({Product.Variant})");

    private ProductStockDto? _stock;
}
